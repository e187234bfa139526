namespace Welmetia;

/// <summary>
/// Message between peers; Files defaults to null and Reason to empty.
/// </summary>
public record FsMsg(string T, string From = "", List<FsFile>? Files = null, string Reason = "");
public record FsFile(string Name, long Size);

public static class ControlCodes
{
    public const int AckAll = -1;
    /// <summary>
    /// Permission values are distinct powers of two, so several combine into one int with bitwise
    /// OR.
    /// </summary>
    public const int PermControl = 1;
    public const int PermClipboard = 2;
    public const int PermFiles = 4;
    public const int PermAudio = 8;
    public const int CancelBySender = 1;
    public const int CancelByReceiver = 2;
}

public enum MsgType : byte
{
    Frame = 1,
    Input = 2,
    Chat = 3,
    FileStart = 4,
    FileChunk = 5,
    FileEnd = 6,
    Control = 7,
    Clipboard = 8,
    Audio = 9,
    Tiles = 10,
}

public static class RemoteAudioFormat
{
    public const int SampleRate = 24000;
    public const int ChunkBytes = 960;
}

/// <summary>Control message between viewer and host; T names it, the other fields depend on T.</summary>
public record ControlMsg(string T, int W = 0, int H = 0, string Name = "", bool Flag = false);

/// <summary>Viewer input: move (normalised X, Y), down/up (B = l/r/m), wheel (D), key (Vk, Up).</summary>
public record InputMsg(string K, double X = 0, double Y = 0, string B = "", int D = 0, int Vk = 0, bool Up = false);
