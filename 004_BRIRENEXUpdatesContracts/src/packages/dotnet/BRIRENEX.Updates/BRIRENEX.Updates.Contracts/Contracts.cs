using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRIRENEX.Updates.Contracts;

public sealed record SignedEnvelope(string Payload, string Signature, string KeyId);

public sealed record UpdateCheckPayload(
    string Product,
    string Component,
    string Channel,
    string Current,
    bool UpdateAvailable,
    bool Mandatory,
    ReleaseInfo? Latest,
    ServiceInfo Service,
    DateTimeOffset IssuedAt);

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
