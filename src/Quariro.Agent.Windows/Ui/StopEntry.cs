/*
 * Runs the password-guarded stop flow as a phase machine. Begin opens the choice screen: F leads
 * to a confirm step for a full stop, and digits 1 to 4 lead to pauses of 30, 60, 120 or 240
 * minutes. Both paths end in a password phase, where OnText fills the buffer and Enter sends it
 * through the gateway. DirectStopGateway runs the controller's TryStop on a pool thread. While a
 * check is pending the phase is Busy and keys are still reported as handled, and every screen
 * change goes through the show callback, with an empty string clearing it.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;
using Quariro.Agent.Core.Emergency;

namespace Quariro.Agent.Windows.Ui;

/// <summary>Hands a stop request straight to the stop controller, off the
/// calling thread.</summary>
public sealed class DirectStopGateway : IStopGateway
{
	private readonly StopController _controller;

	public DirectStopGateway(StopController controller)
	{
		_controller = controller;
	}

	public Task<StopAttempt> TryAsync(StopRequest request)
	{
		return Task.Run(() => _controller.TryStop(request.Text, request.Mode, request.Minutes));
	}
}

/// <summary>The shopkeeper's way to stop a pass where the time runs: end it
/// fully, or stop it for 30 minutes up to four hours, each after the password.</summary>
internal sealed class StopEntry
{
	/// <summary>
	/// Counts UTF-16 code units, not visible characters, so a two-unit character can be refused
	/// with one unit still free.
	/// </summary>
	public const int MaxTextLength = 72;

	private readonly IStopGateway _gateway;

	private readonly string _locale;

	private readonly Action<string> _show;

	private Phase _phase;

	private StopMode _mode;

	private int? _minutes;

	private readonly StringBuilder _text = new();

	/// <summary>
	/// Starts as the prompt and becomes the result text after a failed attempt; it is shown above
	/// the row of dots.
	/// </summary>
	private string _message = string.Empty;

	public StopEntry(IStopGateway gateway, string locale, Action<string> show)
	{
		_gateway = gateway;
		_locale = locale;
		_show = show;
	}

	public bool IsActive => _phase != Phase.Idle;

	public void Begin()
	{
		// Only the text is reset here; mode and minutes are set later by ToPassword.
		_phase = Phase.Choose;
		_text.Clear();
		_show(OverlayText.StopChoose(_locale));
	}

	public bool OnKey(Key key)
	{
		switch (_phase)
		{
			case Phase.Idle:
				return false;
			case Phase.Busy:
				return true;
			case Phase.Choose:
				Choose(key);
				return true;
			case Phase.ConfirmFull:
				if (key == Key.Enter)
				{
					ToPassword(StopMode.Full, null);
				}
				else if (key == Key.Escape)
				{
					Close();
				}

				return true;
			default:
				return PasswordKey(key);
		}
	}

	public bool OnText(string text)
	{
		if (_phase != Phase.Password)
		{
			// Outside the password phase, text counts as handled whenever the entry is open and as
			// not handled when it is idle.
			return _phase != Phase.Idle;
		}

		foreach (var rune in (text ?? string.Empty).EnumerateRunes())
		{
			// Control characters are dropped; Back, Enter and Escape reach the entry through OnKey
			// instead.
			if (Rune.IsControl(rune))
			{
				continue;
			}

			// Example: with 71 units stored, a character needing 2 units ends the loop, and the
			// rest of that call's text is discarded.
			if (_text.Length + rune.Utf16SequenceLength > MaxTextLength)
			{
				break;
			}

			_text.Append(rune.ToString());
		}

		RenderPassword();
		return true;
	}

	private void Choose(Key key)
	{
		if (key == Key.Escape)
		{
			Close();
			return;
		}

		if (key == Key.F)
		{
			_phase = Phase.ConfirmFull;
			_show(OverlayText.StopConfirmFull(_locale));
			return;
		}

		// Any other key yields null and leaves the phase at Choose.
		var minutes = EntryChord.DigitOf(key) switch
		{
			1 => 30,
			2 => 60,
			3 => 120,
			4 => 240,
			_ => (int?)null
		};
		if (minutes is int chosen)
		{
			ToPassword(StopMode.Pause, chosen);
		}
	}

	private void ToPassword(StopMode mode, int? minutes)
	{
		_mode = mode;
		_minutes = minutes;
		_phase = Phase.Password;
		_message = OverlayText.StopPrompt(_locale);
		_text.Clear();
		RenderPassword();
	}

	private bool PasswordKey(Key key)
	{
		switch (key)
		{
			case Key.Back:
				RemoveLastCharacter();
				RenderPassword();
				return true;
			case Key.Enter:
				// An empty buffer is never submitted.
				if (_text.Length > 0)
				{
					// Not awaited; SubmitAsync sets Busy before its first await, so keys that
					// arrive during the check are swallowed.
					_ = SubmitAsync();
				}

				return true;
			case Key.Escape:
				Close();
				return true;
			default:
				return false;
		}
	}

	private void RemoveLastCharacter()
	{
		if (_text.Length == 0)
		{
			return;
		}

		// A trailing surrogate pair goes as one step: a buffer of length 3 holding "a" and then a
		// pair drops to 1.
		_text.Length -= char.IsLowSurrogate(_text[^1]) && _text.Length > 1 ? 2 : 1;
	}

	private async Task SubmitAsync()
	{
		_phase = Phase.Busy;
		_show(_message + Environment.NewLine + OverlayText.Checking(_locale));

		var attempt = await _gateway.TryAsync(new StopRequest(_text.ToString(), _mode, _minutes));
		if (attempt.Outcome == StopOutcome.Opened)
		{
			Close();
			return;
		}

		// Any outcome except Opened clears the buffer and goes back to the password phase, with
		// the result and lockout seconds as the new message.
		_text.Clear();
		_phase = Phase.Password;
		_message = OverlayText.StopResult(_locale, attempt.Outcome, attempt.LockoutSeconds);
		RenderPassword();
	}

	private void Close()
	{
		_phase = Phase.Idle;
		_text.Clear();
		_show(string.Empty);
	}

	private void RenderPassword()
	{
		// Dots are counted in text elements, so a surrogate pair shows as a single dot.
		var length = new StringInfo(_text.ToString()).LengthInTextElements;
		_show(_message + Environment.NewLine + string.Join(' ', Enumerable.Repeat("●", length)));
	}

	private enum Phase
	{
		Idle,
		Choose,
		ConfirmFull,
		Password,
		Busy
	}
}
