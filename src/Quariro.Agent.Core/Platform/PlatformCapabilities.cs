/*
 * Describes whether the platform supports bandwidth limiting.
 */
namespace Quariro.Agent.Core.Platform;

public sealed record PlatformCapabilities(bool Bandwidth);
