// Stand-in for the Windows Runtime types Windows.Storage.StorageFile and IStorageFile: a file path.
namespace Windows.Storage;

public interface IStorageFile { }

public sealed class StorageFile : IStorageFile
{
    internal readonly string Path;
    private StorageFile(string path) => Path = path;

    public static Task<StorageFile> GetFileFromPathAsync(string path) => File.Exists(path)
        ? Task.FromResult(new StorageFile(path))
        : throw new FileNotFoundException("The system cannot find the file specified.", path);
}
