using System.Windows.Input;
using Quariro.Agent.Core.Emergency;

namespace Quariro.Agent.Windows.Ui;

/// <summary>The key entry of the lock screen: the entry chord opens the
/// emergency entry, the stop entry, or a menu holding both; F1 shows the
/// About card.</summary>
internal sealed class LockScreenEntry
{
	private readonly string _locale;

	private readonly Action<string> _show;

	private readonly EmergencyEntry _emergency;

	private readonly StopEntry _stop;

	/// <summary>Shows or hides the About card of the lock, instead of the
	/// overlay message.</summary>
	private readonly Action<bool> _showInfo;

	private bool _menu;

	private bool _about;

	public LockScreenEntry(
		string locale,
		Action<string> show,
		EmergencyEntry emergency,
		StopEntry stop,
		Action<bool> showInfo = null)
	{
		_locale = locale;
		_show = show;
		_emergency = emergency;
		_stop = stop;
		_showInfo = showInfo;
	}

	/// <summary>True while an entry, the menu or the About card is open, so the screen keeps the focus.</summary>
	public bool IsActive => _menu || _about || (_emergency?.IsActive ?? false) || (_stop?.IsActive ?? false);

	/// <summary>
	/// An open entry takes every key first, then the menu, then the About card, so F1 or the chord
	/// inside an entry goes to that entry.
	/// </summary>
	public bool OnKey(Key key, ModifierKeys modifiers)
	{
		if (_emergency?.IsActive ?? false)
		{
			return _emergency.OnKey(key);
		}

		if (_stop?.IsActive ?? false)
		{
			return _stop.OnKey(key);
		}

		if (_menu)
		{
			return OnMenuKey(key);
		}

		if (_about)
		{
			return OnAboutKey(key);
		}

		// F1 opens the card only when no modifier is held.
		if (key == Key.F1 && modifiers == ModifierKeys.None)
		{
			// The About card: on its own surface when there is one, otherwise
			// as plain text in the overlay message.
			_about = true;
			if (_showInfo != null)
			{
				_showInfo(true);
			}
			else
			{
				_show(AboutInfo.PlainText(_locale));
			}

			return true;
		}

		if (!EntryChord.IsOpen(key, modifiers))
		{
			return false;
		}

		// With both exits available, the chord opens a menu to pick one.
		if (_emergency is not null && _stop is not null)
		{
			_menu = true;
			_show(OverlayText.EntryMenu(_locale));
		}
		else if (_emergency is not null)
		{
			_emergency.Begin();
		}
		else if (_stop is not null)
		{
			_stop.Begin();
		}
		else
		{
			// With no exit configured, the chord is left unhandled.
			return false;
		}

		return true;
	}

	public bool OnText(string text)
	{
		// Only the stop entry receives typed text.
		return (_stop?.IsActive ?? false) && _stop.OnText(text);
	}

	private bool OnAboutKey(Key key)
	{
		// Either key leaves the card again: F1, which opened it, or Escape.
		if (key == Key.Escape || key == Key.F1)
		{
			_about = false;
			if (_showInfo != null)
			{
				_showInfo(false);
			}
			else
			{
				_show(string.Empty);
			}
		}

		// While the card is shown, every other key is swallowed.
		return true;
	}

	private bool OnMenuKey(Key key)
	{
		// While the menu is open, digit 1 picks the emergency entry and 2 picks the stop entry;
		// Escape closes it and every other key is swallowed.
		switch (EntryChord.DigitOf(key))
		{
			case 1:
				_menu = false;
				_emergency.Begin();
				break;
			case 2:
				_menu = false;
				_stop.Begin();
				break;
			default:
				if (key == Key.Escape)
				{
					_menu = false;
					_show(string.Empty);
				}

				break;
		}

		return true;
	}
}
