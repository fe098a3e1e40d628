/*
 * Runs the app until SIGINT or SIGTERM completes the task, then disposes the app on leaving the
 * await using block.
 */
using System.Runtime.InteropServices;
using CueTimer.App;
using Microsoft.Extensions.Logging;

// Usage: CueTimer.App [rundown.json]. Runs until Ctrl+C or SIGTERM.
using var loggers = LoggerFactory.Create(logging => logging.AddConsole());
var stopped = new TaskCompletionSource();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);

await using (var app = new CueTimerApp(loggers))
{
    await app.StartAsync(args.FirstOrDefault());
    await stopped.Task;
}

void Stop(PosixSignalContext context)
{
    // Cancelling the default signal handling keeps the process alive so the app can be disposed;
    // TrySetResult makes a second signal harmless.
    context.Cancel = true;
    stopped.TrySetResult();
}
