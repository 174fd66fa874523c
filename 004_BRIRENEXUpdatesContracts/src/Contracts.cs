using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Text.Json.Serialization;

namespace BRIRENEX.Updates.Contracts;

/// <summary>
/// The payload stays the exact signed string, so the signature is checked over the same bytes that
/// are later parsed.
/// </summary>
public sealed record SignedEnvelope(string Payload, string Signature, string KeyId)
{
    /// <summary>Reads the payload only when its signature verifies with the key named by KeyId
    /// (base64 DER SubjectPublicKeyInfo of an EC P-256 key; ECDSA with SHA-256 over the payload's UTF-8 bytes).</summary>
    public bool TryOpen<T>(IReadOnlyDictionary<string, string> publicKeys, out T payload)
    {
        payload = default!;
        // Only the key named by KeyId is tried; an unknown KeyId fails at once rather than trying
        // the other keys.
        if (!publicKeys.TryGetValue(KeyId, out var key)) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(Payload), Convert.FromBase64String(Signature), HashAlgorithmName.SHA256))
                return false;
            // Parsing happens only after the signature holds. T has to be a type registered on
            // UpdateJson for this to read anything.
            var read = JsonSerializer.Deserialize(Payload, (JsonTypeInfo<T>)UpdateJson.Default.GetTypeInfo(typeof(T))!);
            if (read is null) return false;
            payload = read;
            return true;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException or InvalidCastException or ArgumentException)
        {
            return false;
        }
    }
}

/// <summary>
/// IsFresh example: now 12:00, with maxAge null. An answer issued 11:59 yesterday fails, one from
/// 12:04 today passes, and one from 12:06 fails.
/// </summary>
public sealed record UpdateCheckPayload(
    string Product,
    string Component,
    string Channel,
    string Current,
    bool UpdateAvailable,
    bool Mandatory,
    ReleaseInfo? Latest,
    ServiceInfo Service,
    DateTimeOffset IssuedAt)
{
    /// <summary>Whether the answer was issued within maxAge (a day when null), and not later than a small clock skew from now.</summary>
    public bool IsFresh(DateTimeOffset now, TimeSpan? maxAge)
        => IssuedAt <= now + TimeSpan.FromMinutes(5) && now - IssuedAt <= (maxAge ?? TimeSpan.FromDays(1));
}

public sealed record ReleaseInfo(
    string Version,
    DateTimeOffset PublishedAt,
    string? NotesMarkdown,
    string NotesUrl,
    ArtifactInfo Artifact);

public sealed record ArtifactInfo(
    string Kind,
    string FileName,
    long Size,
    string Sha256,
    string Url);

public sealed record ServiceInfo(string BaseUrl);

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(SignedEnvelope))]
[JsonSerializable(typeof(UpdateCheckPayload))]
public sealed partial class UpdateJson : JsonSerializerContext
{
}

/// <summary>
/// Escaping keeps a product or component holding '/' or '?' from adding path segments or a query.
/// </summary>
public static class UpdateApi
{
    /// <summary>The path of the update check under the service address.</summary>
    public static string LatestPath(string product, string component)
        => $"/api/v1/products/{Uri.EscapeDataString(product)}/components/{Uri.EscapeDataString(component)}/latest";
}

/// <summary>
/// Safe rejects "a/b.msi", "c:x.msi", ".." and blank names, because the name is joined under the
/// downloads folder.
/// </summary>
public static class ApiQuery
{
    /// <summary>A plain file name: no folder parts, nothing that climbs out of the folder it is put in.</summary>
    public static bool Safe(string fileName)
        => !string.IsNullOrWhiteSpace(fileName) && fileName is not "." and not ".."
           && fileName.IndexOfAny(['/', '\\', ':']) < 0 && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
}
