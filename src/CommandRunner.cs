using System.ComponentModel;
using System.Diagnostics;

namespace LinuxMonitor.Service.Platform;

public record CommandResult(int ExitCode, string Output, string Error);

/// <summary>The program to run is not installed on this host.</summary>
public class CommandNotFoundException(string command, Exception inner) : Exception($"{command} is not installed", inner);

/// <summary>
/// Runs programs directly, without a shell: the arguments go to the program as they are.
/// </summary>
public class CommandRunner : ICommandRunner
{
    public CommandResult Run(string command, IReadOnlyList<string> arguments, TimeSpan timeout)
    {
        using var process = Start(command, arguments);
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(timeout))
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException($"{command} did not finish within {timeout}");
        }
        return new CommandResult(process.ExitCode, output.Result, error.Result);
    }

    /// <summary>
    /// The program's output lines as they come. The time limit covers the whole run; a caller that stops reading early
    /// ends the program.
    /// </summary>
    public IEnumerable<string> StreamLines(string command, IReadOnlyList<string> arguments, TimeSpan timeout)
    {
        var process = Start(command, arguments);
        // Read so that a program writing much to its error output is never blocked on it.
        _ = process.StandardError.ReadToEndAsync();
        using var expiry = new CancellationTokenSource(timeout);
        try
        {
            while (true)
            {
                string? line;
                try
                {
                    line = process.StandardOutput.ReadLineAsync(expiry.Token).AsTask().GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    throw new TimeoutException($"{command} did not finish within {timeout}");
                }
                if (line is null)
                    yield break;
                yield return line;
            }
        }
        finally
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
            process.Dispose();
        }
    }

    private static Process Start(string command, IReadOnlyList<string> arguments)
    {
        var start = new ProcessStartInfo(command)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        try
        {
            var process = Process.Start(start)!;
            // Nothing is ever written to a program, so one that reads its input gets the end of it at once.
            process.StandardInput.Close();
            return process;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 2)
        {
            throw new CommandNotFoundException(command, ex);
        }
    }
}
