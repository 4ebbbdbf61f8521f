namespace Quariro.Agent.Windows;

/// <summary>Starts PowerShell commands.</summary>
public interface IPowerShellRunner
{
    /// <summary>Runs the script; returns whether it succeeded.</summary>
    bool Run(string script);
}
