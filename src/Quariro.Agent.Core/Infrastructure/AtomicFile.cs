namespace Quariro.Agent.Core.Infrastructure;

/// <summary>
/// Écriture atomique : fichier temporaire → flush sur disque → remplacement dans
/// le même dossier. Un arrêt brutal ne laisse pas de fichier coupé.
/// </summary>
public static class AtomicFile
{
    /// <summary>
    /// <paramref name="keepBackup"/> conserve l'ancienne version dans un
    /// <c>.bak</c> lorsque le fichier existait déjà.
    /// </summary>
    public static void Write(string path, byte[] bytes, bool keepBackup = false)
    {
        // The temporary file sits in the same folder so the replace is a rename. FileMode.Create
        // overwrites a .tmp left by an earlier crash.
        var temporary = path + ".tmp";

        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            // The content is on disk before the name points to it.
            stream.Flush(flushToDisk: true);
        }

        // File.Replace needs an existing target, so the first write is a plain move. Without
        // keepBackup no .bak is made.
        if (File.Exists(path)) File.Replace(temporary, path, keepBackup ? BackupPath(path) : null, ignoreMetadataErrors: true);
        else File.Move(temporary, path);
    }

    /// <summary>La copie de secours est à côté du fichier actif.</summary>
    public static string BackupPath(string path) => path + ".bak";
}
