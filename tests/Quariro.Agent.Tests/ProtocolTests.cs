/*
 * Tests how a rotated token is stored and acknowledged, and that the protocol parser returns null
 * for the whole message when any single part breaks a rule. FailingStore throws on SetToken so
 * that the rotation's failure path can be seen. The parser test builds JSON with raw interpolated
 * strings and swaps markers in one session template, so that one field at a time is bad.
 */
using Quariro.Agent.Core.Infrastructure;
using Quariro.Agent.Core.Net;
using Quariro.Agent.Core.Protocol;

namespace Quariro.Agent.Tests;

/// <summary>Token rotation and the parser's refusals of what the server may send.</summary>
public class ProtocolTests
{
    /// <summary>
    /// Every member returns fixed values except SetToken, which throws the IOException a full disk
    /// would.
    /// </summary>
    private sealed class FailingStore : ICredentialStore
    {
        public string? Token => "old";
        public string InstallId => "install";
        public string ClaimSecret => "secret";
        public bool LinkUnreadable => false;
        public void SetToken(string token) => throw new IOException("disk full");
        public void WipeLink() { }
        public string GetOrCreateClaimSecret() => ClaimSecret;
    }

    [Fact]
    public void A_rotation_acks_the_hash_prefix_only_once_the_new_token_is_stored()
    {
        // 43 characters: 42 'A' then 'x'; the last two refusals below show that 42 'A' alone, or
        // followed by '=', are rejected.
        var token = new string('A', 42) + "x";
        var rotate = ProtocolParser.ParseRotate($"{{\"token\":\"{token}\"}}")!;
        var store = new InMemoryCredentialStore();

        var ack = TokenRotation.Store(store, rotate);

        Assert.Equal(token, store.Token);
        // The ack carries the first 8 lowercase hex characters of the SHA-256 of the token's UTF-8
        // bytes, which the test recomputes the same way.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(token))).ToLowerInvariant()[..8], ack!.TokenHashPrefix);
        // When SetToken throws, Store returns null rather than acking a token that was never
        // stored.
        Assert.Null(TokenRotation.Store(new FailingStore(), rotate));
    }

    [Fact]
    public void Malformed_payloads_are_refused_whole()
    {
        const string now = "2026-12-01T12:00:00Z";
        // A session body with QTY as a marker; each use below replaces it, and sometimes the kind,
        // to make one field differ from the valid form.
        const string view = """{"kind":"timed","startedAt":"2026-12-01T11:00:00Z","serverNow":"2026-12-01T12:00:00Z","currency":"EGP","devices":[],"items":[{"name":"Tea","quantity":QTY,"unitPriceMinor":500}]}""";

        // A JSON array where an object is expected is refused.
        Assert.Null(ProtocolParser.ParseState("[1]"));
        // A seq of 0, a numeric mode and a lockAt that is not a timestamp are each refused.
        Assert.Null(ProtocolParser.ParseState($$$"""{"version":"v","seq":0,"serverNow":"{{{now}}}","desired":{"mode":"locked"}}"""));
        Assert.Null(ProtocolParser.ParseState($$$"""{"version":"v","seq":1,"serverNow":"{{{now}}}","desired":{"mode":3}}"""));
        Assert.Null(ProtocolParser.ParseState($$$"""{"version":"v","seq":1,"serverNow":"{{{now}}}","desired":{"mode":"locked","lockAt":"soon"}}"""));
        // A command without a commandId, or with a negative ttlSec, is refused.
        Assert.Null(ProtocolParser.ParseCommand($$$"""{"name":"shutdown","issuedAt":"{{{now}}}","ttlSec":60}"""));
        Assert.Null(ProtocolParser.ParseCommand($$$"""{"commandId":"c","name":"shutdown","issuedAt":"{{{now}}}","ttlSec":-1}"""));
        // A session message with no session object is refused.
        Assert.Null(ProtocolParser.ParseSession($$$"""{"seq":1,"serverNow":"{{{now}}}"}"""));
        // A quantity of -1 and the kind "free" are refused, while the same body with kind "timed"
        // and quantity 1 parses.
        Assert.Null(ProtocolParser.ParseSession($$$"""{"seq":1,"serverNow":"{{{now}}}","session":{{{view.Replace("QTY", "-1")}}}}"""));
        Assert.Null(ProtocolParser.ParseSession($$$"""{"seq":1,"serverNow":"{{{now}}}","session":{{{view.Replace("timed", "free").Replace("QTY", "1")}}}}"""));
        Assert.NotNull(ProtocolParser.ParseSession($$$"""{"seq":1,"serverNow":"{{{now}}}","session":{{{view.Replace("QTY", "1")}}}}"""));
        // One number among the string hashes refuses the whole list.
        Assert.Null(ProtocolParser.ParseEmergencyHashes("""{"fromIndex":0,"hashes":["a",2]}"""));
        // A list of 51 hashes is refused.
        Assert.Null(ProtocolParser.ParseEmergencyHashes(
            $$$"""{"fromIndex":0,"hashes":[{{{string.Join(",", Enumerable.Repeat("\"h\"", 51))}}}]}"""));
        // A numeric branchHash is refused.
        Assert.Null(ProtocolParser.ParseStopPassword("""{"version":1,"branchHash":7}"""));
        Assert.Null(ProtocolParser.ParseRotate($$$"""{"token":"{{{new string('A', 42)}}}"}"""));
        Assert.Null(ProtocolParser.ParseRotate($$$"""{"token":"{{{new string('A', 42)}}}="}"""));
    }
}
