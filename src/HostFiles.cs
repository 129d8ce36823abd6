namespace LinuxMonitor.Service;

/// <summary>
/// The collected host's files, under a root folder: "/" for this host, another folder where the host's files are laid out
/// elsewhere (as in the tests).
/// </summary>
public class HostFiles(string root)
{
    /// <summary>Where the host's path can be read.</summary>
    public string PathOf(string path) => Path.Combine(root, path.TrimStart('/'));

    public bool Exists(string path) => File.Exists(PathOf(path));

    /// <summary>The file's text; null when it is missing or cannot be read.</summary>
    public string? Read(string path)
    {
        try
        {
            return File.ReadAllText(PathOf(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The names in a folder, in ordinal order; none when the folder is missing or cannot be read.</summary>
    public IReadOnlyList<string> List(string folder)
    {
        try
        {
            return Directory.EnumerateFileSystemEntries(PathOf(folder)).Select(Path.GetFileName).OfType<string>()
                .Order(StringComparer.Ordinal).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
