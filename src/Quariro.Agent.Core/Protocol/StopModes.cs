namespace Quariro.Agent.Core.Protocol;

/// <summary>
/// The stop modes as they are spelled on the wire.
/// </summary>
public static class StopModes
{
    /// <summary>
    /// Wire spellings of StopMode; None has no wire form.
    /// </summary>
    public const string Pause = "pause";
    public const string Full = "full";
}
