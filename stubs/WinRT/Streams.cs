// Stand-in for the Windows Runtime types Windows.Storage.Streams.IRandomAccessStream and
// InMemoryRandomAccessStream: a wrapper around a .NET stream.
namespace Windows.Storage.Streams;

public interface IRandomAccessStream : IDisposable
{
    void Seek(ulong position);
}

public sealed class InMemoryRandomAccessStream : IRandomAccessStream
{
    internal readonly Stream Stream;
    public InMemoryRandomAccessStream() : this(new MemoryStream()) { }
    // Also used by AsRandomAccessStream to wrap a caller's stream.
    internal InMemoryRandomAccessStream(Stream stream) => Stream = stream;
    public void Seek(ulong position) => Stream.Position = (long)position;
    public void Dispose() => Stream.Dispose();
}
