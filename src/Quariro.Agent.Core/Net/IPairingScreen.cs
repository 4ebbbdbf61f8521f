namespace Quariro.Agent.Core.Net;

/// <summary>
/// What the user sees while the device is being paired.
/// </summary>
public interface IPairingScreen
{
    /// <summary>
    /// Shows the code together with the device name it will pair as.
    /// </summary>
    void ShowCode(string code, string deviceName);
    void ShowLinked();
}
