using System.Windows.Input;

namespace Quariro.Agent.Windows.Ui;

/// <summary>
/// The canonical emergency-gesture recognition, shared by every entry
/// surface: the lock screen, the emergency entry and the stop entry route
/// their keyboard here. Pure, so the recognition is testable without a WPF
/// fixture.
/// </summary>
internal static class EntryChord
{
    /// <summary>Ctrl+Shift+F12.</summary>
    public static bool IsOpen(Key key, ModifierKeys modifiers) =>
        key == Key.F12 &&
        modifiers == (ModifierKeys.Control | ModifierKeys.Shift);

    /// <summary>Digits and the NumPad family, for EMERGENCY keypad entry.</summary>
    public static int? DigitOf(Key key) =>
        key is >= Key.D0 and <= Key.D9 ? key - Key.D0
        : key is >= Key.NumPad0 and <= Key.NumPad9 ? key - Key.NumPad0
        : null;
}
