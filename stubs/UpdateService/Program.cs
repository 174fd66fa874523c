// A stand-in for the BRIRENEX update service, which cannot be had here. It answers the update client's check
// from a folder of releases (<channel>/<version>/<os>-<arch>/<file>), signs each answer with a key of its own,
// and serves the files themselves; on 127.0.0.1 only, over https with a self-signed certificate made at start.
//
//   dotnet UpdateService.dll --releases <folder> --out <folder> [--key-id <id>] [--lifetime <seconds>]
//
// It writes <out>/certificate.pem (for SSL_CERT_FILE) and <out>/service.json (its address, key id and public
// key), and stops after the lifetime or when its standard input closes.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BRIRENEX.Updates.Contracts;

var options = Enumerable.Range(0, args.Length / 2).ToDictionary(i => args[2 * i].TrimStart('-'), i => args[2 * i + 1]);
var releases = Path.GetFullPath(options["releases"]);
var output = Path.GetFullPath(options["out"]);
var keyId = options.GetValueOrDefault("key-id", "stand-in");
var lifetime = TimeSpan.FromSeconds(double.Parse(options.GetValueOrDefault("lifetime", "600")));
Directory.CreateDirectory(output);

using var signing = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var certificate = Certificate();

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
var app = builder.Build();
string address = "";

app.MapGet(UpdateApi.LatestPath("{product}", "{component}").Replace("%7B", "{").Replace("%7D", "}"),
    (string product, string component, string current, string os, string arch, string channel) =>
    {
        var latest = Latest(channel, os, arch);
        var payload = new UpdateCheckPayload(product, component, channel, current,
            latest is not null && Newer(latest.Version, current), false, latest, new ServiceInfo(address), DateTimeOffset.UtcNow);
        var json = JsonSerializer.Serialize(payload, UpdateJson.Default.UpdateCheckPayload);
        var signature = Convert.ToBase64String(signing.SignData(Encoding.UTF8.GetBytes(json), HashAlgorithmName.SHA256));
        return Results.Json(new SignedEnvelope(json, signature, keyId), UpdateJson.Default.SignedEnvelope);
    });

app.MapGet("/files/{channel}/{version}/{platform}/{file}", (string channel, string version, string platform, string file) =>
{
    var path = Path.GetFullPath(Path.Combine(releases, channel, version, platform, file));
    return path.StartsWith(releases + Path.DirectorySeparatorChar) && File.Exists(path)
        ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

await app.StartAsync();
address = app.Urls.First().Replace("[::1]", "127.0.0.1").TrimEnd('/');
File.WriteAllText(Path.Combine(output, "service.json"), JsonSerializer.Serialize(new Dictionary<string, string>
{
    ["address"] = address,
    ["keyId"] = keyId,
    ["publicKey"] = Convert.ToBase64String(signing.ExportSubjectPublicKeyInfo()),
}));
Console.WriteLine($"Update service stand-in at {address}");

var stdinClosed = Task.Run(() => { while (Console.In.ReadLine() is not null) { } });
await Task.WhenAny(stdinClosed, Task.Delay(lifetime));
await app.StopAsync();

// The highest version of a channel that has a file for the system and architecture asked.
ReleaseInfo? Latest(string channel, string os, string arch)
{
    var folder = Path.Combine(releases, channel);
    if (!Directory.Exists(folder)) return null;
    var found = Directory.GetDirectories(folder)
        .Select(d => (Folder: d, Version: Version.TryParse(Path.GetFileName(d), out var v) ? v : null))
        .Where(d => d.Version is not null && Directory.Exists(Path.Combine(d.Folder, $"{os}-{arch}"))
                    && Directory.EnumerateFiles(Path.Combine(d.Folder, $"{os}-{arch}")).Any())
        .OrderByDescending(d => d.Version).FirstOrDefault();
    if (found.Folder is null) return null;
    var file = Directory.EnumerateFiles(Path.Combine(found.Folder, $"{os}-{arch}")).Order().First();
    var name = Path.GetFileName(file);
    var version = Path.GetFileName(found.Folder);
    var notes = Path.Combine(found.Folder, "notes.md");
    using var stream = File.OpenRead(file);
    return new ReleaseInfo(version, Directory.GetLastWriteTimeUtc(found.Folder),
        File.Exists(notes) ? File.ReadAllText(notes) : null, $"{address}/files/{channel}/{version}",
        new ArtifactInfo(Path.GetExtension(name).TrimStart('.'), name, stream.Length,
            Convert.ToHexStringLower(SHA256.HashData(stream)), $"{address}/files/{channel}/{version}/{os}-{arch}/{name}"));
}

static bool Newer(string offered, string current)
    => Version.TryParse(offered, out var a) && Version.TryParse(current, out var b) && Full(a) > Full(b);

static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

// A certificate for 127.0.0.1 that signs itself, written out so that a client can trust it.
X509Certificate2 Certificate()
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
    File.WriteAllText(Path.Combine(output, "certificate.pem"), made.ExportCertificatePem());
    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
}
