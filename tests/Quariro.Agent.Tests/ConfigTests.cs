/*
 * Checks AgentConfig.TryLoad against a fresh temporary folder per call, with config.json written
 * only when JSON is given and the override variable set just for that call.
 */
using Quariro.Agent.App;

namespace Quariro.Agent.Tests;

/// <summary>config.json and its QUARIRO_API_URL override. The one test that sets the variable, so no other reads it meanwhile.</summary>
public class ConfigTests
{
    private static AgentConfig? Load(string? json, string? environment = null)
    {
        var folder = Directory.CreateTempSubdirectory("quariro-").FullName;
        if (json is not null) File.WriteAllText(Path.Combine(folder, "config.json"), json);
        Environment.SetEnvironmentVariable("QUARIRO_API_URL", environment);
        try { return AgentConfig.TryLoad(folder); }
        finally
        {
            // Cleared in finally so a failing load cannot leak the override into later tests.
            Environment.SetEnvironmentVariable("QUARIRO_API_URL", null);
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void The_address_comes_from_the_file_or_the_override_and_http_needs_the_json_true()
    {
        Assert.Equal(new AgentConfig(new Uri("https://quariro.example/"), false),
            Load("""{"apiBaseUrl":"https://quariro.example/"}"""));
        Assert.Equal(new Uri("https://override.example/"),
            Load("""{"apiBaseUrl":"https://quariro.example/"}""", "https://override.example/")!.ApiBaseUrl);
        Assert.Equal(new AgentConfig(new Uri("http://127.0.0.1:8080/"), true),
            Load("""{"apiBaseUrl":"http://127.0.0.1:8080/","allowInsecureDevelopment":true}"""));

        // allowInsecureDevelopment must be the JSON true, not the string; without it an http
        // address gives null.
        Assert.Null(Load("""{"apiBaseUrl":"http://127.0.0.1:8080/","allowInsecureDevelopment":"true"}"""));
        Assert.Null(Load("""{"apiBaseUrl":"http://127.0.0.1:8080/"}"""));
        Assert.Null(Load(null));
        // An empty override does not fall back to the file; it makes the load fail.
        Assert.Null(Load("""{"apiBaseUrl":"https://quariro.example/"}""", ""));
        // A relative address and truncated JSON both give null rather than an exception.
        Assert.Null(Load("""{"apiBaseUrl":"quariro.example"}"""));
        Assert.Null(Load("""{"apiBaseUrl": """));
    }
}
