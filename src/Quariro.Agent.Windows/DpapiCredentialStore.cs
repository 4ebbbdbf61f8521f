namespace Quariro.Agent.Windows;

using System.Security.Cryptography;
using System.Text.Json;
using Quariro.Agent.Core.Infrastructure;

/// The device token is a credential, not a setting, so it is encrypted at rest under the machine scope. Any process in the install must be able to read it, not only the one that wrote it.
public sealed class DpapiCredentialStore : ICredentialStore
{
    // Fixed entropy binds the ciphertext to this application: another program running as the same account must not be able to decrypt it with a blind ProtectedData.Unprotect.
    private static readonly byte[] Entropy = "quariro-agent-credentials-v1"u8.ToArray();

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _file;
    private readonly DataProtectionScope _scope;
    private readonly int _readAttempts;
    private readonly TimeSpan _retryDelay;

    private Stored _data;

    // Set when the link file exists but cannot be read or decrypted. Writes are then refused: silently replacing the file would throw away a link that could still be recovered.
    private bool _writesBlocked;

    public DpapiCredentialStore(
        string folder,
        DataProtectionScope scope = DataProtectionScope.LocalMachine,
        int readAttempts = 5,
        TimeSpan? retryDelay = null)
    {
        _file = Path.Combine(folder, "credentials.bin");
        _scope = scope;
        // There is always at least one read attempt. With the defaults of 5 attempts and 200 ms, a
        // locked file is given up after four waits, about 800 ms.
        _readAttempts = Math.Max(1, readAttempts);
        _retryDelay = retryDelay ?? TimeSpan.FromMilliseconds(200);
        // The read, any recovery from the backup and a first write all happen here, before the
        // store is used.
        _data = Load();
    }

    public string? Token => _data.Token;

    public string InstallId => _data.InstallId;

    public string? ClaimSecret => _data.ClaimSecret;

    /// True when the link file existed but could not be recovered, so the agent reports linkUnreadable rather than pretending it was never linked.
    public bool LinkUnreadable { get; private set; }

    public void SetToken(string token) => Commit(_data with { Token = token });

    public void WipeLink() => Commit(_data with { Token = null, ClaimSecret = null });

    public string GetOrCreateClaimSecret()
    {
        if (_data.ClaimSecret is { } existing) return existing;
        // A later call returns the same secret. A refused write throws before any secret is kept.
        Commit(_data with { ClaimSecret = ClaimSecretGenerator.Create() });
        return _data.ClaimSecret!;
    }

    private Stored Load()
    {
        var (primary, value) = TryRead(_file);
        switch (primary)
        {
            case ReadState.Missing:
                // The first start: there is nothing to recover, so persist an identity that can be logged from the first beat.
                var fresh = new Stored(null, Guid.NewGuid().ToString(), null);
                TryFirstWrite(fresh);
                return fresh;

            case ReadState.Ok:
                // A JSON file without installId still deserializes, with the id null. It gets a
                // new id instead of counting as corrupt.
                if (value!.InstallId is not null) return value;
                var repaired = value with { InstallId = Guid.NewGuid().ToString() };
                TryFirstWrite(repaired);
                return repaired;

            case ReadState.Corrupt:
                // The file exists but its content cannot be trusted. Restore the link from the backup AtomicFile left, before it is ever replaced: a one-off read failure must not cost the customer an unlink and a re-pair.
                var (backup, backupValue) = TryRead(AtomicFile.BackupPath(_file));
                // A backup without a token is not used, because restoring it would bring back no
                // link. The file then stays marked unreadable.
                if (backup == ReadState.Ok && backupValue?.Token is not null)
                {
                    // If this copy fails, writes are blocked, but the link from the backup is
                    // still served for this run.
                    RestoreFromBackup();
                    return backupValue with { InstallId = backupValue.InstallId ?? Guid.NewGuid().ToString() };
                }

                LinkUnreadable = true;
                _writesBlocked = true;
                // This id is never persisted, because writes are blocked. The next start creates
                // another one.
                return new Stored(null, Guid.NewGuid().ToString(), null);

            default:
                // Unavailable means the file is locked or the access is denied. That is not corruption, and it must not be dressed up as one: replacing the credentials on the strength of it would destroy the link.
                LinkUnreadable = true;
                _writesBlocked = true;
                return new Stored(null, Guid.NewGuid().ToString(), null);
        }
    }

    private (ReadState State, Stored? Value) TryRead(string path)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // This is checked inside the loop, so a file that vanishes between attempts reads
                // as Missing.
                if (!File.Exists(path)) return (ReadState.Missing, null);

                var cipher = File.ReadAllBytes(path);
                var clear = ProtectedData.Unprotect(cipher, Entropy, _scope);
                var value = JsonSerializer.Deserialize<Stored>(clear, Json);
                // Deserialize returns null for a JSON null literal, which is treated like any
                // other bad content.
                return value is null ? (ReadState.Corrupt, null) : (ReadState.Ok, value);
            }
            catch (CryptographicException)
            {
                // Changed entropy, a foreign scope, or a ciphertext from another machine: this link cannot be read on this device at all.
                return (ReadState.Corrupt, null);
            }
            catch (JsonException)
            {
                return (ReadState.Corrupt, null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The file may be locked for a moment by a concurrent save. Retry, then say Unavailable: that is a different fact from a broken file.
                if (attempt >= _readAttempts) return (ReadState.Unavailable, null);
                Thread.Sleep(_retryDelay);
            }
        }
    }

    private void TryFirstWrite(Stored value)
    {
        try
        {
            Write(value);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Holding the identity in memory beats aborting start-up on a transient lock.
        }
    }

    /// Puts the last known-good copy back in place of the unreadable file.
    private void RestoreFromBackup()
    {
        try
        {
            File.Copy(AtomicFile.BackupPath(_file), _file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _writesBlocked = true;
        }
    }

    private void Commit(Stored next)
    {
        Write(next);
        // Memory changes only after the write succeeded. A blocked or failed write throws and
        // leaves the previous state in place.
        _data = next;
    }

    private void Write(Stored value)
    {
        if (_writesBlocked)
        {
            // Recovery only: an unreadable link outlives this run, so replacing it would throw away a pairing that a later start might still recover.
            throw new IOException("The credential file is unreadable; it is not overwritten.");
        }

        var clear = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        var cipher = ProtectedData.Protect(clear, Entropy, _scope);

        // Unlink and re-pair must never come out of a half-written file: either the device is linked or it is not.
        AtomicFile.Write(_file, cipher, true);
    }

    private enum ReadState
    {
        Missing,
        Ok,
        Unavailable,
        Corrupt,
    }

    private sealed record Stored(string? Token, string InstallId, string? ClaimSecret);
}
