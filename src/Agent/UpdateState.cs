using System.Text.Json;

namespace WindowsMonitor.Agent;

/// <summary>
/// The self-update's markers. The latest and the failed versions are root's, in the work directory; the pending marker and
/// the confirmed markers are in Directory, where the service can write.
/// </summary>
public class UpdateState(string directory, string workDirectory)
{
    /// <summary>An install under way: the version being installed, the version it replaces and since when.</summary>
    public record Pending(string Version, string PreviousVersion, DateTime Since);

    public string Directory { get; } = directory;

    public string WorkDirectory { get; } = workDirectory;

    private string PendingPath => Path.Combine(Directory, "pending.json");

    private string LatestPath => Path.Combine(WorkDirectory, "latest-version");

    private string FailedPath => Path.Combine(WorkDirectory, "failed-versions");

    public string ConfirmedPath(string version) => Path.Combine(Directory, "confirmed-" + version);

    public void WritePending(Pending pending)
    {
        // Written aside and moved into place, so that the service never reads half a marker.
        File.WriteAllText(PendingPath + ".new", JsonSerializer.Serialize(pending));
        File.Move(PendingPath + ".new", PendingPath, overwrite: true);
    }

    public Pending? ReadPending() => File.Exists(PendingPath) ? JsonSerializer.Deserialize<Pending>(File.ReadAllText(PendingPath)) : null;

    public void ClearPending() => File.Delete(PendingPath);

    /// <summary>
    /// The service's confirmation that it runs: written when the pending install is of its own version.
    /// </summary>
    public bool Confirm(string version)
    {
        if (ReadPending()?.Version != version)
            return false;
        File.WriteAllText(ConfirmedPath(version), DateTime.UtcNow.ToString("O"));
        return true;
    }

    public string? ReadLatestVersion() => File.Exists(LatestPath) ? File.ReadAllText(LatestPath).Trim() : null;

    public void WriteLatestVersion(string version) => File.WriteAllText(LatestPath, version);

    public bool HasFailed(string version) => File.Exists(FailedPath) && File.ReadAllLines(FailedPath).Contains(version);

    public void MarkFailed(string version) => File.AppendAllLines(FailedPath, [version]);
}
