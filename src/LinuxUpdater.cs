using System.Runtime.InteropServices;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using WindowsMonitor.Agent;
using WindowsMonitor.Agent.Configuration;

namespace LinuxMonitor.Service.Platform;

/// <summary>
/// Keeps linuxmonitor up to date. Installing a release is root's business, so this runs from
/// <c>linuxmonitor-update.service</c> rather than from the monitoring loop. A release is installed
/// from a .deb with dpkg or from a tarball's <c>install.sh</c>. The previous build is kept beside
/// the program as <c>linuxmonitor.previous</c>. It is restored only when the new build does not
/// report within the confirmation timeout.
/// </summary>
public class LinuxUpdater
{
    private readonly MonitorSettings _settings;
    private readonly LinuxUpdatePaths _paths;
    private readonly IUpdateSource _source;
    private readonly ICommandRunner _commands;
    private readonly ILogger _logger;

    public LinuxUpdater(MonitorSettings settings, LinuxUpdatePaths paths, IUpdateSource source, ICommandRunner commands, ILogger logger)
    {
        _settings = settings;
        _paths = paths;
        _source = source;
        _commands = commands;
        _logger = logger;
    }

    /// <summary>
    /// How often the new build is looked for once the restart is done.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long the restarted build gets to report before the install is rolled back. When unset,
    /// <c>MonitorSettings:UpdateRollbackMinutes</c> is used, clamped to 2–120 minutes.
    /// </summary>
    public TimeSpan? ConfirmationTimeout { get; init; }

    private UpdateState State => _paths.State;

    private string LastCheckPath => Path.Combine(_paths.WorkDirectory, "last-check");

    private string BackupPath => Path.Combine(_paths.WorkDirectory, "linuxmonitor.previous");

    /// <summary>
    /// The .NET runtime identifier of this host, which is the installer asset to look for.
    /// </summary>
    public static string Architecture
        => RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "linux-arm64" : "linux-x64";

    /// <summary>
    /// Looks for an update and, when there is one, takes the device through
    /// fetch → install → confirm, rolling back when the new build does not report.
    /// </summary>
    public async Task<int> RunAsync(bool now, CancellationToken cancellationToken)
    {
        if (!_settings.EnableSelfUpdate)
        {
            _logger.LogInformation("Self-update is off (MonitorSettings:EnableSelfUpdate)");
            return 0;
        }

        var publicKey = ReleaseSignature.PublicKeyFor(_settings);
        if (publicKey is null)
        {
            // There would be nothing to check a downloaded installer against.
            _logger.LogInformation("Self-update is off: this build has no release key (set MonitorSettings:UpdatePublicKey to enable it)");
            return 0;
        }

        // The mode applies only when the directory is created here; an existing work directory
        // keeps whatever mode it already has.
        Directory.CreateDirectory(_paths.WorkDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var state = State;
        // --now skips only the interval check. A disabled updater, a missing release key or a
        // stopped service still end the run.
        if (!now && !IsDue(state))
        {
            return 0;
        }

        // Only ever replace a build that is actually running: an install service must not bring
        // the monitor up on a device that left it down on purpose.
        if (_commands.Run("systemctl", ["is-active", "--quiet", "linuxmonitor.service"], TimeSpan.FromSeconds(30)).ExitCode != 0)
        {
            _logger.LogInformation("The linuxmonitor service isn't running; not updating");
            return 0;
        }

        // The package kind follows how the running build was installed, so a dpkg-managed device
        // stays under dpkg.
        var package = InstalledWithDpkg() ? "deb" : "tar.gz";

        // Recorded up front rather than on success only: without this a device whose hub has
        // nothing newer would go back to the hub on every run instead of once per check interval.
        File.WriteAllText(LastCheckPath, DateTime.UtcNow.ToString("O"));

        // A null lookup ends the run with 0, the same as having nothing newer.
        var lookup = await UpdateCheck.FetchAsync(_source, state, publicKey, Architecture, package, _logger, cancellationToken);
        if (lookup is null)
        {
            return 0;
        }

        var (offer, file) = lookup.Value;
        _logger.LogInformation("Installing linuxmonitor {Version} ({Package})", offer.Version, package);

        // Copied before the install takes rather than once it is known to be broken: by then there
        // would be nothing left to restore.
        File.Copy(_paths.Program, BackupPath, overwrite: true);
        if (!Directory.Exists(state.Directory))
        {
            // The state directory is owned by the linuxmonitor account rather than root, so a
            // build running under that account can write into it.
            _commands.Run("install", ["-d", "-m", "0750", "-o", "linuxmonitor", "-g", "linuxmonitor", state.Directory], TimeSpan.FromSeconds(30));
        }

        // The marker of the version being installed; cleared once this run ends.
        state.WritePending(new UpdateState.Pending(offer.Version, AgentInfo.Version, DateTime.UtcNow));

        try
        {
            // The file is read from the download directory, which is removed once the run ends.
            if (!Install(file, package, offer.Version))
            {
                // A failed install returns without rolling back, but the finally block still
                // clears the pending marker and removes the download.
                return 1;
            }

            // The reinstall starts the service; what is being tested here is whether the new build
            // can still talk, which is all the roll-back is for.
            if (await WaitForConfirmationAsync(state, offer.Version, cancellationToken))
            {
                _logger.LogInformation("linuxmonitor {Version} installed and reporting", offer.Version);
                return 0;
            }

            _logger.LogError("linuxmonitor {Version} did not report within {Minutes} minutes: rolling back", offer.Version, Timeout.TotalMinutes);
            // The backup taken above is what is restored, whatever version that build reports.
            RollBack();
            // Recording the failure stops IsDue from retaking this version ahead of the check
            // interval.
            state.MarkFailed(offer.Version);
            return 1;
        }
        finally
        {
            state.ClearPending();
            // This removes the whole directory holding the download, including the tarball's
            // extract folder, and also runs when an exception escapes.
            Directory.Delete(Path.GetDirectoryName(file)!, recursive: true);
        }
    }

    /// <summary>
    /// UpdateRollbackMinutes of 0 gives 2 minutes, and 500 gives 120.
    /// </summary>
    private TimeSpan Timeout => ConfirmationTimeout ?? TimeSpan.FromMinutes(Math.Clamp(_settings.UpdateRollbackMinutes, 2, 120));

    private bool IsDue(UpdateState state)
    {
        // A known newer version that has not failed here is taken regardless of the interval.
        if (state.ReadLatestVersion() is { } latest && AgentInfo.IsNewer(latest, AgentInfo.Version) && !state.HasFailed(latest))
        {
            return true;
        }

        // 0 hours gives 1, and the upper bound of 720 hours is 30 days.
        var interval = TimeSpan.FromHours(Math.Clamp(_settings.UpdateCheckIntervalHours, 1, 720));
        // The last-check file's write time is used, not its contents; with no file the check is
        // due.
        return !File.Exists(LastCheckPath) || DateTime.UtcNow - File.GetLastWriteTimeUtc(LastCheckPath) >= interval;
    }

    private bool InstalledWithDpkg()
    {
        try
        {
            var result = _commands.Run("dpkg-query", ["-W", "-f=${Status}", "linuxmonitor"], TimeSpan.FromSeconds(30));
            // Only a fully configured package counts. A half-installed or removed one reports a
            // different status and falls back to the tarball.
            return result.ExitCode == 0 && result.Output.Contains("install ok installed", StringComparison.Ordinal);
        }
        catch (CommandNotFoundException)
        {
            // A host without dpkg-query is taken as a tarball install.
            return false;
        }
    }

    private bool Install(string file, string package, string version)
    {
        CommandResult result;
        if (package == "deb")
        {
            // DEBIAN_FRONTEND keeps debconf from prompting, and --force-confold keeps locally
            // changed config files without asking.
            result = _commands.Run("env", ["DEBIAN_FRONTEND=noninteractive", "dpkg", "-i", "--force-confold", file], CommandTimeout);
        }
        else
        {
            // install.sh from the same bundle does the install.
            var dir = Path.Combine(Path.GetDirectoryName(file)!, "extract");
            Directory.CreateDirectory(dir);
            // Without --no-same-owner, tar running as root would give the extracted files the
            // owners recorded in the archive.
            result = _commands.Run("tar", ["-xzf", file, "-C", dir, "--no-same-owner"], CommandTimeout);
            if (result.ExitCode == 0)
            {
                // install.sh is looked for one level down, inside a top-level directory of the
                // archive; a script at the archive root is not found.
                var script = Directory.GetDirectories(dir)
                    .Select(d => Path.Combine(d, "install.sh"))
                    .FirstOrDefault(File.Exists);
                result = script is null ? new CommandResult(1, "", "install.sh not found in the package") : _commands.Run("sh", [script], CommandTimeout);
            }
        }

        if (result.ExitCode == 0)
        {
            return true;
        }

        _logger.LogError("Installing {Version} failed ({ExitCode}): {Error}", version, result.ExitCode, Tail(result.Error + result.Output));
        // A non-zero exit still counts as installed when the program now reports the offered
        // version, for example when a maintainer script fails after the files were replaced.
        var installed = _commands.Run(_paths.Program, ["version"], TimeSpan.FromSeconds(30));
        return installed.ExitCode == 0 && installed.Output.Trim().StartsWith(version, StringComparison.Ordinal);
    }

    private async Task<bool> WaitForConfirmationAsync(UpdateState state, string version, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (true)
        {
            // Checked before the deadline, so a report that lands during the last delay still
            // counts.
            if (File.Exists(state.ConfirmedPath(version)))
            {
                return true;
            }

            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            // With the 15-second default and a 10-minute timeout, that is about 40 checks.
            // Cancellation throws out of the loop.
            await Task.Delay(PollInterval, cancellationToken);
        }
    }

    private void RollBack()
    {
        // The previous build, staged under its own name and then moved over the program.
        var staged = _paths.Program + ".rollback";
        // The staging file sits beside the program, so the move below is a rename on one
        // filesystem. The program path never holds a half-copied file.
        File.Copy(BackupPath, staged, overwrite: true);
        // 0755: only root writes it, and everyone can run it.
        File.SetUnixFileMode(staged, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        File.Move(staged, _paths.Program, overwrite: true);

        var restart = _commands.Run("systemctl", ["restart", "linuxmonitor.service"], TimeSpan.FromMinutes(2));
        if (restart.ExitCode != 0)
        {
            _logger.LogError("Restarting linuxmonitor after the rollback failed: {Error}", Tail(restart.Error));
            return;
        }

        _logger.LogInformation("Rolled back to {Version}", AgentInfo.Version);
    }

    private static string Tail(string text)
    {
        // For 1200 characters this keeps "..." plus the last 500, trimmed.
        return text.Length > 500 ? "..." + text[^500..].Trim() : text.Trim();
    }

    /// <summary>
    /// The helper's entry point: reads the settings from <c>appsettings.json</c> and the
    /// environment, then runs one update.
    /// </summary>
    /// <param name="configDir">The directory holding <c>appsettings.json</c>.</param>
    public static async Task<int> RunCommandAsync(string configDir, string[] args)
    {
        if (!Environment.IsPrivilegedProcess)
        {
            Console.Error.WriteLine("linuxmonitor self-update: run as root (linuxmonitor-update.service does)");
            return 1;
        }

        var now = args.Contains("--now");
        var settings = ReadSettings(configDir);

        if (string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            // A server that isn't registered has nothing to update against.
            Console.WriteLine("linuxmonitor is not configured yet (no API key): nothing to update");
            return 0;
        }

        using var loggerFactory = LoggerFactory.Create(b => b.AddSimpleConsole(o =>
        {
            o.SingleLine = true;
            o.IncludeScopes = false;
        }));
        var logger = loggerFactory.CreateLogger("linuxmonitor.update");
        using var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        var updater = new LinuxUpdater(settings, LinuxUpdatePaths.Installed(settings), new HubUpdateSource(http, settings), new CommandRunner(), logger);

        try
        {
            return await updater.RunAsync(now, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Any exception ends the run with exit code 1; only its message is logged.
            logger.LogError("Update failed: {Message}", ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// The settings of the program in <paramref name="configDir"/>, which the service reads too.
    /// </summary>
    public static MonitorSettings ReadSettings(string configDir)
    {
        // Environment variables are added after the JSON file, so they override it. A missing file
        // or section leaves the defaults.
        return new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(configDir, "appsettings.json"), optional: true)
            .AddEnvironmentVariables()
            .Build()
            .GetSection("MonitorSettings")
            .Get<MonitorSettings>() ?? new MonitorSettings();
    }

    /// <summary>
    /// Generous: reinstalling a release runs maintainer scripts, and the roll-back is what
    /// catches a genuinely stuck installer.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(10);
}
