/*
 * With no arguments, runs a monitoring loop that logs, once a minute, the services, new journal
 * errors, certificates with their bindings and any shutdown under way. With a word, it acts as a
 * command instead. All the sources share one CommandRunner. Every read goes through Try, so a
 * failing source logs a warning and the cycle goes on with a default value. Journal checkpoints
 * are taken before the first cycle, and the first cycle also confirms a pending update. SIGTERM
 * and SIGINT cancel one token, which cuts the minute's wait short and ends the loop.
 */
using System.Runtime.InteropServices;
using LinuxMonitor.Service;
using LinuxMonitor.Service.Platform;
using Microsoft.Extensions.Logging;
using WindowsMonitor.Agent;

// FirstOrDefault gives null when there are no arguments, so only an empty command line falls
// through to the service.
switch (args.FirstOrDefault())
{
    case "version":
        Console.WriteLine(AgentInfo.Version);
        return 0;
    case "self-update":
        // Everything after "self-update" goes to the updater, for example ["--now"].
        return await LinuxUpdater.RunCommandAsync(AppContext.BaseDirectory, args[1..]);
    // Any other first word is an error: the usage goes to stderr and the exit code is 2.
    case not null:
        Console.Error.WriteLine("usage: linuxmonitor [version | self-update [--now]]");
        return 2;
}

// No command: the monitoring service, until SIGTERM or Ctrl+C.
var settings = LinuxUpdater.ReadSettings(AppContext.BaseDirectory);
using var loggerFactory = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true));
var logger = loggerFactory.CreateLogger("linuxmonitor");
var commands = new CommandRunner();
IEventLogSource events = new JournalEventLogSource(commands);
IServiceSource services = new SystemdServiceSource(commands);
ICertificateSource certificates = new LinuxCertificateSource(new HostFiles("/"), settings.CertificatePaths, logger);
var updates = LinuxUpdatePaths.Installed(settings).State;

using var stopping = new CancellationTokenSource();
void Stop(PosixSignalContext context)
{
    // Cancelling the default handling keeps the runtime from ending the process, so the loop can
    // finish and log that it stopped.
    context.Cancel = true;
    stopping.Cancel();
}
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);

logger.LogInformation("linuxmonitor {Version} started", AgentInfo.Version);
if (Try("previous boot", () => SystemdShutdown.Previous(commands)) is { } previous)
    logger.LogInformation("The previous boot ended: {Kind} at {Time:u}", previous.Kind, previous.Time);
// Events from before the start are not reported.
var checkpoints = settings.EventLogs.Distinct(StringComparer.OrdinalIgnoreCase)
    .ToDictionary(log => log, log => Try("journal " + log, () => events.NewestRecordId(log)) ?? 0);

for (var cycle = 1; !stopping.IsCancellationRequested; cycle++)
{
    LogShutdownInProgress();
    foreach (var service in Try("services", services.GetServices) ?? [])
        logger.LogInformation("Service {Name} ({Description}): {Status}, {StartType}{StoppedOnPurpose}", service.Name, service.Description,
            service.Status, service.StartType, service.StoppedOnPurpose ? ", stopped on purpose" : "");

    // The keys are copied first because the checkpoint values are replaced inside the loop.
    foreach (var log in checkpoints.Keys.ToList())
    {
        var read = Try("journal " + log, () => events.ReadNewestFirst(log, checkpoints[log]).ToList()) ?? [];
        // The entries come newest first and are logged oldest first.
        foreach (var e in Enumerable.Reverse(read))
            logger.LogWarning("Event [{Log}] #{RecordId} {Time:u} {Source} (level {Level}): {Message}", e.LogName, e.RecordId, e.Time, e.Source,
                e.Level, e.Message());
        // read[0] is the newest entry, so it becomes the next checkpoint. An empty or failed read
        // keeps the old one.
        if (read.Count > 0)
            checkpoints[log] = read[0].RecordId;
    }

    // Bindings are keyed by thumbprint. A certificate with no entry is logged with an empty
    // bindings list.
    var bindings = Try("certificate bindings", certificates.ReadBindings) ?? new Dictionary<string, List<string>>();
    foreach (var store in LinuxCertificateSource.Stores)
        foreach (var certificate in Try("certificates " + store, () => certificates.Read(store)) ?? [])
            using (certificate)
                logger.LogInformation("Certificate [{Store}] {Subject}, expires {NotAfter:u}, thumbprint {Thumbprint}, bindings: {Bindings}", store,
                    certificate.Subject, certificate.NotAfter.ToUniversalTime(), certificate.Thumbprint,
                    string.Join(", ", bindings.GetValueOrDefault(certificate.Thumbprint) ?? []));

    // A build that an update just installed tells the updater it runs.
    if (cycle == 1 && Try("update confirmation", () => updates.Confirm(AgentInfo.Version)))
        logger.LogInformation("Confirmed the update to {Version}", AgentInfo.Version);

    try
    {
        // Cancellation ends the wait early. The exception is swallowed so that the loop condition
        // does the stopping.
        await Task.Delay(TimeSpan.FromMinutes(1), stopping.Token);
    }
    catch (OperationCanceledException)
    {
    }
}
// The shutdown state is checked once more on exit, because the stop signal may have come with a
// system shutdown.
LogShutdownInProgress();
logger.LogInformation("linuxmonitor stopped");
return 0;

void LogShutdownInProgress()
{
    if (Try("shutdown", () => SystemdShutdown.CurrentKind(commands)) is { } kind)
        logger.LogWarning("The system is shutting down: {Kind}", kind);
}

// A source that fails is reported and the cycle goes on.
T? Try<T>(string what, Func<T> read)
{
    try
    {
        return read();
    }
    catch (Exception ex)
    {
        logger.LogWarning("Reading {What} failed: {Message}", what, ex.Message);
        return default;
    }
}
