using System.Collections.Generic;
using System.Linq;

namespace Quariro.Agent.Core.Hardening;

/// <summary>
/// Remembers what each value looked like before the agent touched it, so the stop can give it back instead of pretending
/// there was never a value there.
///
/// A value that did not exist reads back as <c>null</c>, and restoring it deletes the agent's value rather than writing a
/// zero.
/// </summary>
public interface IPolicyJournal
{
    /// <summary>False when nothing was saved; otherwise the value as it was before the agent changed it, null when there was none.</summary>
    bool TryGet(string sid, PolicyValue value, out int? previous);

    void Set(string sid, PolicyValue value, int? previous);

    void Clear(string sid);
}

/// <summary>Keeps the journal in memory.</summary>
public sealed class InMemoryPolicyJournal : IPolicyJournal
{
    /// <summary>
    /// Keyed by account, subkey and value name; a null entry means the value did not exist before
    /// the agent wrote it.
    /// </summary>
    private readonly Dictionary<(string, string, string), int?> _items = new();

    public bool TryGet(string sid, PolicyValue value, out int? previous)
        => _items.TryGetValue((sid, value.SubKey, value.Name), out previous);

    public void Set(string sid, PolicyValue value, int? previous)
        => _items[(sid, value.SubKey, value.Name)] = previous;

    public void Clear(string sid)
    {
        // The matching keys are copied first, since removing from the dictionary while enumerating
        // its Keys would throw.
        foreach (var k in _items.Keys.Where(k => k.Item1 == sid).ToList()) _items.Remove(k);
    }
}
