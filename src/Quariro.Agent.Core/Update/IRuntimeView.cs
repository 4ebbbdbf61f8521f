using Quariro.Agent.Core.Planning;

namespace Quariro.Agent.Core.Update;

/// <summary>What the runtime currently knows the lock to be, as the updater needs it. Held behind an
/// interface rather than as a reference to the runtime itself, so the orchestration can run in a test
/// without standing the whole runtime up. The value changes underneath, from another thread, at any time.</summary>
public interface IRuntimeView
{
    /// <summary>The action being held, or null when none is.</summary>
    PlannedAction? CurrentAction { get; }

    /// <summary>The estimate of server time, the clock the manifest's expiry is judged against.</summary>
    DateTimeOffset EstimatedServerNow();
}
