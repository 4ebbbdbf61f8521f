/*
 * Holds the fixed product name as a public string constant.
 */
namespace Quariro.Agent.Core;

public static class AgentIdentity
{
	public const string ProductName = "Quariro Pro Agent";
}
