namespace Welmetia;

// PLACEHOLDER (issue 19).
internal sealed class ViewerAudioPlayer : IDisposable
{
    public void Add(byte[] mulaw) { }
    public void Reset() { }
    public void Dispose() { }
}
