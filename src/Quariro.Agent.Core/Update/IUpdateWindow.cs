namespace Quariro.Agent.Core.Update;

/// <summary>Whether an update may be installed right now.</summary>
public interface IUpdateWindow
{
    /// <summary>True while the window is open. Re-checked at the moment of each install rather than
    /// trusted from when the wait began.</summary>
    bool IsOpen { get; }
}
