using System.Text;
using System.Windows.Input;

using Quariro.Agent.Core.Emergency;

namespace Quariro.Agent.Windows.Ui;

/// <summary>
/// The shared EMERGENCY keypad entry, used by the lock screen's entry.
/// A busy gate ignores further input while the loopback call
/// is in flight, and every failure path resolves to a neutral result on a
/// cleared entry (never a panel stuck busy).
/// </summary>
internal sealed class EmergencyEntry
{
    public const int CodeLength = EmergencyHash.CodeDigits;

    private readonly StringBuilder _digits = new();
    private readonly IEmergencyGateway _gateway;
    private readonly string _locale;
    private readonly Action<string> _show;
    private bool _busy;

    public EmergencyEntry(IEmergencyGateway gateway, string locale, Action<string> show)
    {
        _gateway = gateway;
        _locale = locale;
        _show = show;
    }

    public bool IsActive { get; private set; }

    /// <summary>Engage the keypad — the host owns where it appears.</summary>
    public void Begin()
    {
        IsActive = true;
        _digits.Clear();
        Render(OverlayText.EmergencyPrompt(_locale));
    }

    /// <summary>
    /// Feed one key; returns true when consumed (the host then swallows the
    /// event). Inactive entry consumes nothing.
    /// </summary>
    public bool OnKey(Key key)
    {
        if (!IsActive)
            return false;
        // Swallowing keys here keeps a second submit or edit out until the pending attempt
        // resolves.
        if (_busy)
            return true;   // the attempt is the thing being decided right now

        switch (key)
        {
            case Key.Back:
                if (_digits.Length > 0)
                    _digits.Length--;
                Render(OverlayText.EmergencyPrompt(_locale));
                break;
            case Key.Enter:
                // This is not awaited, so OnKey returns at once. The busy flag set inside blocks
                // further keys until it completes.
                _ = SubmitAsync();
                break;
            case Key.Escape:
                Close();
                break;
            default:
                // Digits past CodeLength and non-digit keys are dropped, but they are still
                // consumed below.
                if (DigitOf(key) is { } d && _digits.Length < CodeLength)
                {
                    _digits.Append((char)('0' + d));
                    Render(OverlayText.EmergencyPrompt(_locale));
                }
                break;
        }
        return true;
    }

    /// <summary>Top-row and NumPad mapping (the recognition moved to <see cref="EntryChord"/>).</summary>
    internal static int? DigitOf(Key key) => EntryChord.DigitOf(key);

    private async Task SubmitAsync()
    {
        // The flag is set before the await so keys arriving during the call hit the gate.
        _busy = true;
        try
        {
            var attempt = await _gateway.TryAsync(_digits.ToString());
            // Every answered attempt clears the entry, so a retry starts empty.
            _digits.Clear();
            Render(OverlayText.EmergencyResult(
                _locale, attempt.Result, attempt.LockoutSeconds));
            // Only Opened ends the entry. Any other result leaves the keypad open for another
            // try.
            if (attempt.Result == EmergencyResult.Opened)
                IsActive = false;
        }
        catch (Exception e) when (e is IOException or TimeoutException
            or InvalidOperationException)
        {
            _digits.Clear();    // neutral: unreachable is not "wrong code"
            Render(OverlayText.EmergencyResult(_locale,
                EmergencyResult.Unavailable, 0));
        }
        finally
        {
            // This reopens input on success, on the caught failures and on any other exception.
            _busy = false;
        }
    }

    private void Close()
    {
        IsActive = false;
        _digits.Clear();
        _show(string.Empty);
    }

    private void Render(string message)
    {
        // One dot per digit, separated by spaces. For example, three digits give "● ● ●".
        var masked = string.Join(' ', Enumerable.Repeat("●", _digits.Length));
        // While active, the masked line is appended even when empty. The message stands alone only
        // after the entry ends with no digits.
        _show(_digits.Length == 0 && !IsActive
            ? message
            : message + Environment.NewLine + masked);
    }
}
