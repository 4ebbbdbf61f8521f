namespace Quariro.Agent.Core.Runtime;

/// <summary>
/// Runs the system call that carries out a shutdown or restart.
/// </summary>
public interface IProcessStarter
{
    void Start(ShutdownCall call);
}
