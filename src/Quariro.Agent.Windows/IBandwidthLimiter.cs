namespace Quariro.Agent.Windows;

/// <summary>Bandwidth cap.</summary>
public interface IBandwidthLimiter
{
    /// <summary>Applies the cap in kilobits per second.</summary>
    void Apply(int kbps);

    /// <summary>Removes the caps.</summary>
    void Clear();
}
