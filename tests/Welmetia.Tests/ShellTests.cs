namespace Welmetia.Tests;

public class ShellTests
{
    [Fact]
    public void ErrorLogWritesAndTails()
    {
        ErrorLog.Write(new InvalidOperationException("birinci"), "deneme");
        ErrorLog.Write(new InvalidOperationException("ikinci"), "deneme");
        var tail = ErrorLog.Tail(1);
        Assert.Single(tail);
        Assert.Contains(ErrorLog.Tail(500), l => l.Contains("birinci"));
        Assert.Contains("ikinci", File.ReadAllText(ErrorLog.FilePath));
    }
}
