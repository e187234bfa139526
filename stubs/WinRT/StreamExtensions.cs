// Stand-in for System.IO.WindowsRuntimeStreamExtensions (AsRandomAccessStream, AsStream), which
// converts between .NET streams and the Windows Runtime stream stand-in.
using Windows.Storage.Streams;

namespace System.IO;

public static class WindowsRuntimeStreamExtensions
{
    public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new InMemoryRandomAccessStream(stream);
    public static Stream AsStream(this IRandomAccessStream windowsRuntimeStream) => ((InMemoryRandomAccessStream)windowsRuntimeStream).Stream;
}
