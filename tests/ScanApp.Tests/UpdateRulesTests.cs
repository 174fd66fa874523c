/*
 * Checks the update contract rules without a network: a payload signed with a fresh P-256 key must
 * open only under its own key id with its payload text unchanged. Freshness is tested for recent,
 * old and future issue times, and file-name safety for plain names against names with path parts.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BRIRENEX.Updates.Contracts;

namespace ScanApp.Tests;

public class UpdateRulesTests
{
    static UpdateCheckPayload Payload(DateTimeOffset issued) => new("ScanApp", "app", "stable", "1.0.0", false, false, null,
        new ServiceInfo("https://127.0.0.1:1"), issued);

    static (SignedEnvelope Envelope, Dictionary<string, string> Keys) Signed(UpdateCheckPayload payload)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature covers the exact serialized JSON text, so any edit to it, like the version
        // swap below, fails verification.
        var json = JsonSerializer.Serialize(payload, UpdateJson.Default.UpdateCheckPayload);
        var signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(json), HashAlgorithmName.SHA256));
        return (new SignedEnvelope(json, signature, "k1"),
            new Dictionary<string, string> { ["k1"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) });
    }

    [Fact]
    public void An_envelope_opens_only_with_its_own_key_over_its_own_payload()
    {
        var (envelope, keys) = Signed(Payload(DateTimeOffset.UtcNow));
        Assert.True(envelope.TryOpen<UpdateCheckPayload>(keys, out var read));
        Assert.Equal("ScanApp", read.Product);

        Assert.False((envelope with { Payload = envelope.Payload.Replace("1.0.0", "9.0.0") }).TryOpen<UpdateCheckPayload>(keys, out _));
        Assert.False((envelope with { KeyId = "other" }).TryOpen<UpdateCheckPayload>(keys, out _));
    }

    [Fact]
    public void An_answer_is_fresh_only_within_its_age()
    {
        var now = DateTimeOffset.UtcNow;
        Assert.True(Payload(now.AddMinutes(-10)).IsFresh(now, null));
        Assert.False(Payload(now.AddDays(-2)).IsFresh(now, null));
        // An issue time an hour ahead is not fresh either.
        Assert.False(Payload(now.AddHours(1)).IsFresh(now, null));
    }

    [Theory]
    [InlineData("ScanApp-1.2.0.msi", true)]
    [InlineData("../ScanApp.msi", false)]
    [InlineData("sub/ScanApp.msi", false)]
    [InlineData("..", false)]
    public void Only_a_plain_file_name_is_safe(string name, bool safe) => Assert.Equal(safe, ApiQuery.Safe(name));
}
