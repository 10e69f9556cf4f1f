// Stand-in for the LorrovexWire library, which no registry serves: the members SelroRo calls.
namespace LorrovexWire.IO;

public interface IFileAccessPort
{
    bool FileExists(string path);

    byte[] ReadAllBytes(string path);

    /// <summary>Writes a temp file beside the target, flushes it, then renames it over the target.</summary>
    void WriteAllBytesAtomic(string path, byte[] bytes);

    long GetFileLengthBytes(string path);

    /// <summary>Appends and flushes to disk before returning.</summary>
    void AppendAllBytes(string path, byte[] bytes);

    /// <summary>A missing file is not an error.</summary>
    void DeleteFile(string path);
}

public sealed class PhysicalFileAccess : IFileAccessPort
{
    public bool FileExists(string path) => File.Exists(path);

    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

    public void WriteAllBytesAtomic(string path, byte[] bytes)
    {
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }

        File.Move(temp, full, overwrite: true);
    }

    public long GetFileLengthBytes(string path) => new FileInfo(path).Length;

    public void AppendAllBytes(string path, byte[] bytes)
    {
        using FileStream stream = new(path, FileMode.Append, FileAccess.Write);
        stream.Write(bytes);
        stream.Flush(flushToDisk: true);
    }

    public void DeleteFile(string path) => File.Delete(path);
}
