/*
 * Declares running an external command with arguments under a timeout, returning either one
 * collected result or a sequence of lines.
 */
namespace LinuxMonitor.Service.Platform;

public interface ICommandRunner
{
    CommandResult Run(string command, IReadOnlyList<string> arguments, TimeSpan timeout);
    IEnumerable<string> StreamLines(string command, IReadOnlyList<string> arguments, TimeSpan timeout);
}
