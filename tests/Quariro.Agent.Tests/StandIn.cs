using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Quariro.Agent.Tests;

/// <summary>
/// The stand-in server of stubs/quariro-server, run as a child process on a free port: the test is
/// its operator on standard input and reads what it prints.
/// </summary>
public sealed class StandIn : IDisposable
{
    private readonly Process _process;
    private readonly List<JsonNode> _lines = new();

    public int Port { get; }
    public Uri BaseUrl => new($"http://127.0.0.1:{Port}/");

    public StandIn()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Quariro.Agent.sln"))) root = Path.GetDirectoryName(root)!;
        _process = Process.Start(new ProcessStartInfo("node", ["stubs/quariro-server/server.js", "0"])
        {
            WorkingDirectory = root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is { Length: > 0 } line) lock (_lines) _lines.Add(JsonNode.Parse(line)!);
        };
        _process.BeginOutputReadLine();
        try
        {
            Port = (int)WaitFor(line => line["listening"] is not null)["listening"]!;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>One operator line, answered by the stand-in's "done" before this returns.</summary>
    public void Order(object order)
    {
        var count = Done();
        _process.StandardInput.WriteLine(JsonSerializer.Serialize(order));
        _process.StandardInput.Flush();
        Assert.True(Rig.Eventually(() => Done() > count), "the stand-in did not take the order");
    }

    public JsonNode WaitFor(Func<JsonNode, bool> match)
    {
        JsonNode? found = null;
        Assert.True(Rig.Eventually(() => (found = Lines().FirstOrDefault(match)) is not null, 20_000),
            "the stand-in never printed the line looked for");
        return found!;
    }

    /// <summary>An event the agent sent, the first one whose payload matches.</summary>
    public JsonNode Event(string name, Func<JsonNode, bool>? payload = null) =>
        WaitFor(line => (string?)line["event"] == name && (payload is null || payload(line["payload"]!)))["payload"]!;

    private List<JsonNode> Lines() { lock (_lines) return _lines.ToList(); }

    private int Done() => Lines().Count(line => line["done"] is not null);

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
