using System.Threading;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// <summary>
/// Makes a background worker exiting unexpectedly fatal. Worker status is sampled
/// when the host starts stopping, without blocking the stop path.
/// </summary>
/// <remarks>
/// Instantiated by the DI container with the registered hosted services for sampling.
/// </remarks>
public sealed class HostFailure(
    Func<IEnumerable<IHostedService>> services,
    ILogger<HostFailure> log
) : IHostedLifecycleService
{
    /// <summary>
    /// EX_SOFTWARE. Used as the exit code when a background worker faulted.
    /// </summary>
    public const int ExitCode = 70;

    /// <summary>
    /// Background-service faults retained across host shutdown, so that they
    /// remain readable after the host stops.
    /// </summary>
    private volatile IReadOnlyList<Failure> _failures = [];

    /// <summary>
    /// Exposes the ordinary `BackgroundService` faults captured during host shutdown.
    /// Returns an empty snapshot while no faults have been observed.
    /// </summary>
    public IReadOnlyList<Failure> Failures => _failures;

    /// <summary>
    /// Runs in the host's stopping phase and returns at once. Only workers whose task has already
    /// faulted or been canceled by then are reported; one still running is not.
    /// </summary>
    public Task StoppingAsync(CancellationToken cancellationToken)
    {
        var failures = Failed(services());
        foreach (var failure in failures)
            log.LogCritical(
                failure.Error,
                "{Service} failed and stopped the agent",
                failure.Service
            );
        // Published after logging as a single reference swap, so readers of Failures see either
        // the empty list or the complete one.
        _failures = failures;
        return Task.CompletedTask;
    }

    public Task StartingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StartedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    // Background services surface their faults through their ExecuteTask.
    internal static IReadOnlyList<Failure> Failed(IEnumerable<IHostedService> services) =>
    [
        .. from s in services.OfType<BackgroundService>()
        let error = ErrorOf(s.ExecuteTask)
        where error is not null
        select new Failure(s.GetType().Name, error),
    ];

    /// <summary>
    /// A lone inner exception is unwrapped so the log shows the worker's own error, while several
    /// stay wrapped. A canceled task also counts as a failure. A null task, from a worker that
    /// never started, does not.
    /// </summary>
    private static Exception? ErrorOf(Task? task) =>
        task is { IsFaulted: true, Exception: var exception } && exception is not null
            ? (
                exception.InnerExceptions.Count == 1
                    ? exception.InnerException
                    : exception
            )
        : task is { IsCanceled: true }
            ? new TaskCanceledException(task)
        : null;

    /// <summary>
    /// A restart outranks a fault. Both true gives 75, a fault alone gives 70, and neither gives 0.
    /// </summary>
    internal static int ExitCodeFor(bool restartUnderServiceManager, bool backgroundServiceFailed) =>
        restartUnderServiceManager ? 75
        : backgroundServiceFailed ? ExitCode
        : 0;

    public sealed record Failure(string Service, Exception Error);
}
