/*
 * Runs the update client end to end against StandIn, a separate dotnet process started once for
 * the test class through the xUnit class fixture and stopped when the fixture is disposed. StandIn
 * publishes one installer file, waits for the process to write service.json, and reads the
 * address, key id and public key from it. Client builds an UpdateClient that trusts that key
 * unless another is passed, with its own state folder. The tests cover an up-to-date check, an
 * offered and downloaded release, a changed installer refused with nothing left behind, an answer
 * refused under a foreign key, and the program's own menu check through MainWindow inside the Ui
 * session.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Views;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Controls;
using BRIRENEX.Updates.Client;

namespace ScanApp.Tests;

// The stand-in update service, started from stubs/UpdateService on 127.0.0.1 with one release, 1.2.0 for linux-x64.
// It writes its certificate where SSL_CERT_FILE, set before the tests start, points.
public sealed class StandIn : IDisposable
{
    public readonly string Releases = Directory.CreateTempSubdirectory("releases").FullName;
    public readonly string Address, KeyId, PublicKey;
    /// <summary>
    /// The installer sits under Releases in stable/1.2.0/linux-x64, where the one release lives.
    /// </summary>
    public string Installer => Path.Combine(Releases, "stable", "1.2.0", "linux-x64", "ScanApp-1.2.0.msi");
    readonly Process _service;

    public StandIn()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Installer)!);
        File.WriteAllText(Installer, "the installer of 1.2.0");
        var trusted = Environment.GetEnvironmentVariable("SSL_CERT_FILE")
            ?? throw new InvalidOperationException("SSL_CERT_FILE is to name where the stand-in's certificate goes.");
        var output = Path.GetDirectoryName(trusted)!;
        // The service build is found by replacing the tests' folder in this assembly's output path
        // with stubs/UpdateService, so both must be built into matching output folders.
        var dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "ScanApp.Tests"), Path.Combine("stubs", "UpdateService")), "UpdateService.dll");
        Directory.CreateDirectory(output);
        // An older service.json is deleted first, so the wait below only ends on the file this
        // process writes.
        File.Delete(Path.Combine(output, "service.json"));
        // Input is redirected so Dispose can close it before waiting for the process to exit.
        _service = Process.Start(new ProcessStartInfo("dotnet", [dll, "--releases", Releases, "--out", output, "--key-id", "stand-in", "--lifetime", "300"])
        { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        var said = Path.Combine(output, "service.json");
        // Polls every 50 ms and gives up after 60 s, or at once if the process has already exited.
        for (var waited = 0; !File.Exists(said); waited += 50)
        {
            if (waited > 60000 || _service.HasExited) throw new InvalidOperationException("The update service stand-in did not start.");
            Thread.Sleep(50);
        }
        Thread.Sleep(100);
        var service = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(said))!;
        (Address, KeyId, PublicKey) = (service["address"], service["keyId"], service["publicKey"]);
    }

    /// <summary>
    /// A client without a state argument gets a new temporary state folder, so downloads and state
    /// do not carry over between tests.
    /// </summary>
    public UpdateClient Client(string current, string? key = null, string? state = null) => new(new UpdateClientOptions
    {
        BaseUrl = Address,
        Product = "ScanApp",
        CurrentVersion = Version.Parse(current),
        Os = "linux",
        Arch = "x64",
        PublicKeys = new Dictionary<string, string> { [KeyId] = key ?? PublicKey },
        StateDirectory = state ?? Directory.CreateTempSubdirectory("update-state").FullName,
    });

    public void Dispose()
    {
        _service.StandardInput.Close();
        // Waits up to 10 s after closing input, then kills the process.
        if (!_service.WaitForExit(10000)) _service.Kill();
    }
}

/// <summary>
/// One StandIn is shared by every test in this class, so a test that changes its installer must put
/// it back.
/// </summary>
public class UpdateServiceTests(StandIn service) : IClassFixture<StandIn>
{
    [Fact]
    public async Task The_client_is_told_it_is_up_to_date_on_the_latest_release()
    {
        using var client = service.Client("1.2.0");
        Assert.Equal(UpdateCheckOutcome.UpToDate, (await client.CheckAsync()).Outcome);
    }

    [Fact]
    public async Task A_newer_release_is_offered_and_downloaded_checked_by_its_sum()
    {
        using var client = service.Client("1.0.0");
        var result = await client.CheckAsync();
        Assert.Equal(UpdateCheckOutcome.UpdateAvailable, result.Outcome);
        Assert.Equal("1.2.0", result.Latest!.Version);

        var update = await client.DownloadAsync(result.Latest);
        Assert.Equal("the installer of 1.2.0", File.ReadAllText(update.FilePath));
    }

    [Fact]
    public async Task A_download_that_does_not_match_its_sum_is_refused_and_leaves_nothing()
    {
        // The state folder is kept here so the test can check its downloads folder afterwards.
        var state = Directory.CreateTempSubdirectory("update-state").FullName;
        using var client = service.Client("1.0.0", state: state);
        var result = await client.CheckAsync();
        // The installer changes after the check, so the sum the check returned no longer matches
        // the downloaded bytes; finally puts the original back for the other tests sharing the
        // fixture.
        File.WriteAllText(service.Installer, "the installer of 1.2.0, changed");
        try
        {
            await Assert.ThrowsAsync<DownloadException>(() => client.DownloadAsync(result.Latest!));
        }
        finally
        {
            File.WriteAllText(service.Installer, "the installer of 1.2.0");
        }
        // A refused download must leave no file in the state's downloads folder.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(state, "downloads")));
    }

    [Fact]
    public async Task An_answer_signed_with_another_key_is_refused()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The client trusts a newly made key in place of the service's, so the signed answer
        // cannot be verified.
        using var client = service.Client("1.0.0", Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()));
        var result = await client.CheckAsync();
        Assert.Equal(UpdateCheckOutcome.Failed, result.Outcome);
        Assert.Equal("The update answer is not signed by a trusted key.", result.Error);
    }

    [Fact]
    public Task The_programs_check_reaches_the_stand_in_and_refuses_its_key() => Ui.Run(async () =>
    {
        // Points the program's check at the service; the assertions below expect it to fail with
        // the untrusted-key message.
        Environment.SetEnvironmentVariable("SCANAPP_UPDATE_URL", service.Address);
        try
        {
            var main = new MainWindow();
            main.Show();
            var shell = main.GetVisualDescendants().OfType<ShellMenu>().Single();
            shell.Open().Items.OfType<MenuItem>().First(i => i.Header as string == "Check for updates…")
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            var dialog = await Ui.Owned<MessageDialog>(main);
            // The dialog opens before the check ends, so the test polls every 20 ms, for up to 30
            // s, until the failure text appears.
            for (var waited = 0; !dialog.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Could not check for updates"); waited += 20)
            {
                if (waited > 30000) throw new TimeoutException();
                await Task.Delay(20);
            }
            Assert.Equal("The update answer is not signed by a trusted key.", dialog.Message);
            Ui.Click(dialog.Buttons[0]);
            main.Close();
        }
        finally
        {
            // Cleared in finally so later tests in the process see no update address.
            Environment.SetEnvironmentVariable("SCANAPP_UPDATE_URL", null);
        }
    });
}
