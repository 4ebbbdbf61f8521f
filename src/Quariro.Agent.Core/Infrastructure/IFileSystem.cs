namespace Quariro.Agent.Core.Infrastructure;

/// <summary>
/// The file operations the stores need, behind a seam so they can run in a test without a disk.
/// </summary>
public interface IFileSystem
{
    bool Exists(string path);
    byte[] ReadAllBytes(string path);
    void WriteAllBytes(string path, byte[] bytes);
    /// <summary>
    /// The overwrite flag decides whether an existing destination is replaced.
    /// </summary>
    void Move(string source, string destination, bool overwrite);
    void Delete(string path);
}
