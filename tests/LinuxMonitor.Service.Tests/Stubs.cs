namespace LinuxMonitor.Service.Tests;

/// <summary>
/// The repository's systemd stand-ins (stubs/bin), first on PATH, over a state folder of the test's own. The folder is named
/// by the process-wide SYSTEMD_STUB_DIR, so the tests that use it are in one collection and run one at a time.
/// </summary>
public static class Stubs
{
    public const string Collection = "systemd stand-ins";

    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    static Stubs() =>
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));

    /// <summary>A new state folder holding the files given (path under it, text).</summary>
    public static string NewState(params (string Path, string Text)[] files)
    {
        var state = NewFolder(files);
        Environment.SetEnvironmentVariable("SYSTEMD_STUB_DIR", state);
        return state;
    }

    /// <summary>A new temporary folder holding the files given (path under it, text).</summary>
    public static string NewFolder(params (string Path, string Text)[] files)
    {
        var folder = Directory.CreateTempSubdirectory("linuxmonitor-tests-").FullName;
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(folder, path.TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return folder;
    }

    private static string FindRoot(string folder) =>
        Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);
}
