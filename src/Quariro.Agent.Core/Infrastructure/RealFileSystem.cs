/*
 * Passes IFileSystem calls straight to System.IO; writes create or truncate the file under an
 * exclusive lock and flush to disk, and Delete checks existence first so that an absent file is
 * skipped.
 */
namespace Quariro.Agent.Core.Infrastructure;

/// <summary>Accès direct au système de fichiers.</summary>
public sealed class RealFileSystem : IFileSystem
{
    public bool Exists(string path) => File.Exists(path);

    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

    public void WriteAllBytes(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        // flushToDisk pushes the data past the operating system cache to the device before the
        // write returns.
        stream.Flush(flushToDisk: true);
    }

    public void Move(string source, string destination, bool overwrite) => File.Move(source, destination, overwrite);

    public void Delete(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
