namespace Quariro.Agent.Windows.Ui;

// Keyboard focus while the unlock window is up. An aggressively repaired overlay pulls focus
// away mid-typing, so the repair yields for as long as the pairing card is on screen.
internal static class PairingFocus
{
    /// <summary>
    /// Counts open pairing cards, so nested Begin calls keep focus yielded until the last End.
    /// </summary>
    private static int _open;

    public static bool Active => Volatile.Read(ref _open) > 0;

    public static event Action? Ended;

    public static void Begin() => Interlocked.Increment(ref _open);

    public static void End()
    {
        if (Interlocked.Decrement(ref _open) > 0)
            return;

        // Unbalanced calls can drive the count below zero; clamp it before reporting the transition.
        Interlocked.Exchange(ref _open, 0);
        // Raised by every End that leaves the count at or below zero, so an extra End raises it
        // again.
        Ended?.Invoke();
    }
}
