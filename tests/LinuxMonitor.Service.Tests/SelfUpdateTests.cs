/*
 * Starts a Python hub script on a free loopback port, publishes releases signed with a key made
 * here, and runs LinuxUpdater against them. The installed "program" is a text file holding its
 * version, so reading it tells which build is in place. Each release's install.sh points at the
 * test's install folder. Tests make the new build confirm by polling UpdateState, or leave it
 * unconfirmed to force a rollback, and then look at what is left in the data/update folder.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using LinuxMonitor.Service.Platform;
using Microsoft.Extensions.Logging.Abstractions;
using WindowsMonitor.Agent;
using WindowsMonitor.Agent.Configuration;

namespace LinuxMonitor.Service.Tests;

/// <summary>
/// LinuxUpdater.RunAsync against the hub stand-in on 127.0.0.1, with a tarball release made and signed here whose installer
/// is dist/install.sh aimed at this test's program.
/// </summary>
[Collection(Stubs.Collection)]
public sealed class SelfUpdateTests : IDisposable
{
    private const string ApiKey = "test-key";
    private readonly ECDsa _signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _releases = Stubs.NewFolder();
    /// <summary>
    /// The program file's content is the installed version, here 1.0.0.
    /// </summary>
    private readonly string _installed = Stubs.NewFolder(("linuxmonitor", "1.0.0"));
    private readonly string _data = Stubs.NewFolder(("updates/.keep", ""));
    private readonly Process _hub;
    private readonly int _port;
    private readonly HttpClient _http = new();

    public SelfUpdateTests()
    {
        // Reports the linuxmonitor unit as loaded and active to the updater's systemd queries.
        Stubs.NewState(("units/linuxmonitor.service", "LoadState=loaded\nActiveState=active\n"));
        // Port 0 lets the system pick a free port. The listener is closed again before the hub
        // binds that port.
        using (var free = new TcpListener(System.Net.IPAddress.Loopback, 0))
        {
            free.Start();
            _port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        }
        _hub = Process.Start(new ProcessStartInfo("python3", [Path.Combine(Stubs.Root, "stubs", "hub.py"), "--releases", _releases,
            "--api-key", ApiKey, "--port", _port.ToString()]) { RedirectStandardError = true })!;
        // Standard error is drained so that the hub cannot block on a full pipe.
        _hub.ErrorDataReceived += (_, _) => { };
        _hub.BeginErrorReadLine();
        // Polls every 100 ms until the hub accepts a connection. After 100 tries the
        // SocketException is no longer caught and fails the setup.
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", _port);
                break;
            }
            catch (SocketException) when (tries < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    private string Program => Path.Combine(_installed, "linuxmonitor");

    /// <summary>
    /// Update state lives in the data folder's "update" subfolder, the folder the tests list
    /// afterwards.
    /// </summary>
    private LinuxUpdatePaths Paths => new(Program, _data, Path.Combine(_data, "update"));

    private UpdateState ServiceState => Paths.State;

    [Fact]
    public async Task InstallsANewerReleaseThatConfirms()
    {
        Publish("1.1.0");
        var confirmed = false;
        var run = Updater().RunAsync(true, CancellationToken.None);
        // The new build's service: its first cycle confirms.
        while (!run.IsCompleted)
        {
            // Plays the new build's first cycle. |= keeps a success even if later polls return
            // false.
            confirmed |= ServiceState.Confirm("1.1.0");
            await Task.Delay(50);
        }

        Assert.Equal(0, await run);
        Assert.True(confirmed);
        Assert.Equal("1.1.0", File.ReadAllText(Program));
        Assert.Null(ServiceState.ReadPending());
        // After a confirmed install, only the check records and the previous program kept as
        // linuxmonitor.previous remain, and nothing is pending.
        Assert.Equal(["last-check", "latest-version", "linuxmonitor.previous"], Directory.GetFileSystemEntries(Path.Combine(_data, "update")).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task RollsBackAReleaseThatDoesNotConfirm()
    {
        Publish("1.1.0");

        // With no confirmation inside the 2 s timeout, the run exits 1, puts 1.0.0 back and
        // records 1.1.0 as failed.
        Assert.Equal(1, await Updater().RunAsync(true, CancellationToken.None));
        Assert.Equal("1.0.0", File.ReadAllText(Program));
        Assert.True(ServiceState.HasFailed("1.1.0"));
        // The failed version is not taken again.
        Assert.Equal(0, await Updater().RunAsync(true, CancellationToken.None));
        Assert.Equal("1.0.0", File.ReadAllText(Program));
    }

    [Fact]
    public async Task InstallsNothingTheHubDoesNotRightlyOffer()
    {
        // A valid signature over other data: the run exits 0 and installs nothing.
        Publish("1.1.0", signature: Convert.ToBase64String(_signingKey.SignData("another file"u8.ToArray(), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence)));
        Assert.Equal(0, await Updater().RunAsync(true, CancellationToken.None));

        // A release without a .sig file is not installed either.
        File.Delete(Path.Combine(_releases, $"linuxmonitor_1.1.0_{LinuxUpdater.Architecture}.tar.gz.sig"));
        Assert.Equal(0, await Updater().RunAsync(true, CancellationToken.None));

        // A release equal to the installed version is not taken.
        Publish("1.0.0");
        Assert.Equal(0, await Updater().RunAsync(true, CancellationToken.None));

        Publish("1.1.0");
        // A refused API key surfaces as an HTTP exception instead of an exit code.
        await Assert.ThrowsAsync<HttpRequestException>(() => Updater("wrong-key").RunAsync(true, CancellationToken.None));

        Assert.Equal("1.0.0", File.ReadAllText(Program));
        // No install was ever started, so there is no linuxmonitor.previous.
        Assert.Equal(["last-check", "latest-version"], Directory.GetFileSystemEntries(Path.Combine(_data, "update")).Select(Path.GetFileName).Order());
    }

    private LinuxUpdater Updater(string apiKey = ApiKey)
    {
        var settings = new MonitorSettings
        {
            ApiKey = apiKey,
            HubUrl = $"http://127.0.0.1:{_port}",
            UpdatePublicKey = Convert.ToBase64String(_signingKey.ExportSubjectPublicKeyInfo()),
            DataDirectory = _data
        };
        // A short confirmation timeout and a fast poll keep the rollback test to a few seconds.
        return new LinuxUpdater(settings, Paths, new HubUpdateSource(_http, settings), new CommandRunner(), NullLogger.Instance)
        {
            ConfirmationTimeout = TimeSpan.FromSeconds(2),
            PollInterval = TimeSpan.FromMilliseconds(50)
        };
    }

    /// <summary>A release as the README lays it out: a top folder with the program and the installer, signed.</summary>
    private void Publish(string version, string? signature = null)
    {
        // install.sh is copied from dist with /opt/linuxmonitor replaced by this test's install
        // folder.
        var bundle = Stubs.NewFolder(($"linuxmonitor-{version}/linuxmonitor", version),
            ($"linuxmonitor-{version}/install.sh", File.ReadAllText(Path.Combine(Stubs.Root, "dist", "install.sh")).Replace("/opt/linuxmonitor", _installed)));
        var release = Path.Combine(_releases, $"linuxmonitor_{version}_{LinuxUpdater.Architecture}.tar.gz");
        // The archive name carries the version and LinuxUpdater.Architecture, and holds the
        // linuxmonitor-<version> top folder.
        using (var gzip = new GZipStream(File.Create(release), CompressionLevel.Fastest))
            TarFile.CreateFromDirectory(Path.Combine(bundle, $"linuxmonitor-{version}"), gzip, includeBaseDirectory: true);
        // The default signature is base64 DER ECDSA over the archive bytes with SHA-256, matching
        // the public key given in settings.
        File.WriteAllText(release + ".sig", signature ?? Convert.ToBase64String(
            _signingKey.SignData(File.ReadAllBytes(release), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
    }

    public void Dispose()
    {
        // The hub process is killed because it would otherwise outlive the test.
        _hub.Kill();
        _hub.Dispose();
        _http.Dispose();
        _signingKey.Dispose();
    }
}
