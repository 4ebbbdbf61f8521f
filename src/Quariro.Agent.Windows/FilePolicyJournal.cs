namespace Quariro.Agent.Windows;

using System.Text;
using System.Text.Json;
using Quariro.Agent.Core.Hardening;
using Quariro.Agent.Core.Infrastructure;

/// The record of what each policy value was worth before we lowered it, kept as a JSON file.
public sealed class FilePolicyJournal : IPolicyJournal
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _file;
    /// <summary>
    /// A null value records that the policy value was absent before. TryGet reports that as found
    /// with null, which differs from having no entry.
    /// </summary>
    private readonly Dictionary<string, int?> _items;

    public FilePolicyJournal(string file)
    {
        _file = file;
        _items = Load();
    }

    public bool TryGet(string sid, PolicyValue value, out int? previous)
    {
        return _items.TryGetValue(Key(sid, value), out previous);
    }

    public void Set(string sid, PolicyValue value, int? previous)
    {
        _items[Key(sid, value)] = previous;
        Save();
    }

    public void Clear(string sid)
    {
        // The trailing separator keeps one SID from matching another it prefixes, such as
        // S-1-5-21-1-1001 and S-1-5-21-1-10011.
        foreach (var key in _items.Keys.Where(k => k.StartsWith(sid + "|", StringComparison.Ordinal)).ToList())
        {
            _items.Remove(key);
        }

        Save();
    }

    private static string Key(string sid, PolicyValue value)
    {
        return $"{sid}|{value.SubKey}|{value.Name}";
    }

    private Dictionary<string, int?> Load()
    {
        try
        {
            return !File.Exists(_file)
                ? new Dictionary<string, int?>()
                : JsonSerializer.Deserialize<Dictionary<string, int?>>(File.ReadAllText(_file), Json)
                  ?? new Dictionary<string, int?>();
        }
        catch (JsonException)
        {
            // An unreadable journal loses nothing that was already enforced: the policies still sit at their restrictive values and the monitor still holds them. Only the memory of what a value was worth is gone, so that value is never restored.
            return new Dictionary<string, int?>();
        }
    }

    private void Save()
    {
        AtomicFile.Write(_file, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_items, Json)), false);
    }
}
