/*
 * Tracks whether the session strip is expanded, minimized or hidden, raising Changed only when the
 * mode really changes.
 */
using System;

namespace Quariro.Agent.Core.Billing;

public enum StripMode
{
	Expanded,
	Minimized,
	Hidden
}

public sealed class StripState
{
	private bool _lastMinuteShown;

	public StripMode Mode { get; private set; }

	public event Action? Changed;

	public void Minimize()
	{
		Set(StripMode.Minimized);
	}

	public void Close()
	{
		Set(StripMode.Hidden);
	}

	public void Open()
	{
		Set(StripMode.Expanded);
	}

	public void OnNewSession()
	{
		_lastMinuteShown = false;
		Set(StripMode.Expanded);
	}

	/// <summary>
	/// Forces the strip open just once per session; OnNewSession and OnSessionEnded clear the flag,
	/// so the next last minute expands it again.
	/// </summary>
	public void OnLastMinute()
	{
		if (!_lastMinuteShown)
		{
			_lastMinuteShown = true;
			Set(StripMode.Expanded);
		}
	}

	public void OnSessionEnded()
	{
		OnNewSession();
	}

	private void Set(StripMode mode)
	{
		if (Mode != mode)
		{
			Mode = mode;
			Changed?.Invoke();
		}
	}
}
