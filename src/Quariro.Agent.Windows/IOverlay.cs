using Quariro.Agent.Core.Protocol;

namespace Quariro.Agent.Windows;

/// <summary>The lock overlay: shown, hidden, warning before the lock.</summary>
public interface IOverlay
{
    /// <summary>Sets the display the overlay uses.</summary>
    void SetDisplay(DisplayInfo? display);

    /// <summary>Show the overlay.</summary>
    void Show();

    /// <summary>Hide the overlay.</summary>
    void Hide();

    /// <summary>Warns of the time remaining until the lock.</summary>
    void Warn(TimeSpan untilLock);
}
