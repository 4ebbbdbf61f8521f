using Quariro.Agent.Core.Emergency;

namespace Quariro.Agent.Windows.Ipc;

/// <summary>The user's panel channel to the agent to unblock and restore.</summary>
public interface IResumeChannel
{
    /// <summary>Resumes applying the restrictions; reports the agent's result.</summary>
    Task<StopAttempt> ResumeAsync(string password, CancellationToken cancellation);
}
