namespace Welmetia;

/// <summary>
/// One directory node; files listed one by one go in BigFiles.
/// </summary>
internal sealed class DirNode
{
    public DirNode(string path, DirNode? parent)
    {
        Path = path;
        Parent = parent;
    }

    public string Path { get; }
    public DirNode? Parent { get; }
    public List<DirNode> Dirs { get; } = new();
    public List<BigFile> BigFiles { get; } = new();

    // Counters are plain fields so they can be updated in place.
    public long OwnSize;
    public long OwnFiles;
    public long SmallSize;
    public int SmallCount;

    public long Size;
    public long FileCount;
}

/// <summary>One aggregated size-list row: a directory, a single big file,
/// or a small-files tally row.</summary>
internal sealed record SizeItem(string Name, long Size, DirNode? Dir, string? FilePath, long Count);

internal sealed record BigFile(string Path, long Size);
