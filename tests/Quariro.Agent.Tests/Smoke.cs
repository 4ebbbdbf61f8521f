using Quariro.Agent.Core.Supervision;
using Xunit;
namespace Quariro.Agent.Tests;
public class Smoke
{
    [Fact]
    public void Codec() => Assert.Equal(IpcType.Hide, IpcCodec.Decode(IpcCodec.Encode(new IpcMessage(IpcType.Hide)).AsSpan(4))!.Type);
    [Fact]
    public void Config()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "config.json"), "{\"apiBaseUrl\":\"https://x.example/\"}");
        Assert.NotNull(Quariro.Agent.App.AgentConfig.TryLoad(dir));
    }
}
