namespace Welmetia;

/// <summary>
/// Message between peers; Files defaults to null and Reason to empty.
/// </summary>
public record FsMsg(string T, string From = "", List<FsFile>? Files = null, string Reason = "");
public record FsFile(string Name, long Size);
