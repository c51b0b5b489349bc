/*
 * Runs configured executable shortcuts as background processes, keyed by deck action id, with at
 * most one live process per id. Each job exposes a text state and the newest 65536 characters of
 * its stdout and stderr. Start validates and launches the job, and Run owns the process from
 * launch to exit. StopIfRunning, Dispose and StopAsync cancel through each job's token source. The
 * job table and every job's State and Output are read and written only under _gate, including by
 * the output readers.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// <summary>One task button never has two processes.</summary>
internal sealed class ControlTasks(ConfigStore config, ILogger log) : IDisposable
{
  private ConfigStore cfg = config;
  private ILogger log = log;
  private readonly Lock _gate = new();
  private readonly Dictionary<string, Job> _jobs = [];

  public string State(string id) { lock (_gate) { return _jobs.TryGetValue(id, out Job? jb) ? jb.State : "Not started"; } }
  public string Output(string id) { lock (_gate) { return _jobs.TryGetValue(id, out Job? jb) ? jb.Output : "No task output"; } }

  public DeckResult Start(DeckAction action, bool stop)
  {
    lock (_gate)
    {
      if (stop)
      {
        // A job whose Work is null or already completed counts as not running, so the stop is
        // refused. Cancelling only signals Run, which records the final state itself.
        if (!_jobs.TryGetValue(action.Id, out Job? jb) || jb.Work?.IsCompleted != false)
          return new(false, "This task is not running");
        jb.Stop.Cancel();
        return new DeckResult(true);
      }
      if (_jobs.TryGetValue(action.Id, out Job? old) && old.Work?.IsCompleted == false)
        return new(false, "This task is already running");
      var shortcut = cfg.Get().Shortcuts.FirstOrDefault(s => s.Id == action.Target);
      if (shortcut == null || shortcut.Cmd.StartsWith("builtin:", StringComparison.Ordinal))
        return new(false, "Choose an executable shortcut for this task");
      // The replaced job's token source is disposed only when its Work is finished or absent,
      // because the running case returned above.
      old?.Stop.Dispose();
      var job = new Job();
      _jobs[action.Id] = job;
      // Server actions get a 24-hour limit and every other kind gets 30 minutes.
      job.Work = Run(job, shortcut, action.Kind == "server" ? TimeSpan.FromHours(24) : TimeSpan.FromMinutes(30));
      // Run executes on this thread until its first incomplete await, so a Process.Start failure
      // has already set "Failed to start" here. Run can re-enter _gate because the owning thread
      // may enter a Lock again.
      return job.State == "Failed to start" ? new(false, "The configured task could not be started") : new DeckResult(true);
    }
  }

  public void StopIfRunning(string id) { lock (_gate) if (_jobs.TryGetValue(id, out Job? jb) && jb.Work?.IsCompleted == false) jb.Stop.Cancel(); }

  private async Task Run(Job job, Shortcut shortcut, TimeSpan timeout)
  {
    var psi = new ProcessStartInfo(shortcut.Cmd, shortcut.Args ?? "")
    {
      WorkingDirectory = shortcut.Cwd ?? AppPaths.NeutralCwd, UseShellExecute = false, CreateNoWindow = true,
      RedirectStandardOutput = true, RedirectStandardError = true
    };
    try
    {
      using var process = Process.Start(psi) ?? throw new IOException("Could not start configured task");
      // The deadline token fires on a user stop or when the timeout elapses. The drain token also
      // fires on its own timer, so the readers can be cut off separately.
      using var deadline = CancellationTokenSource.CreateLinkedTokenSource(job.Stop.Token);
      deadline.CancelAfter(timeout);
      using var drain = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
      var output = new StringBuilder();
      var outputGate = new object();
      async Task pump(StreamReader reader)
      {
        var buffer = new char[2048];
        // Both readers append to one buffer under outputGate, and only the newest 65536 characters
        // are kept. For example, with 65000 characters held and 2048 read, the first 1512 are
        // dropped.
        try { for (int read; (read = await reader.ReadAsync(buffer, drain.Token)) > 0;)
          lock (outputGate) { output.Append(buffer, 0, read); if (output.Length > 65536) output.Remove(0, output.Length - 65536); lock (_gate) job.Output = output.ToString(); } }
        catch (OperationCanceledException) when (drain.IsCancellationRequested) { }
      }
      var stdout = pump(process.StandardOutput); var stderr = pump(process.StandardError);
      lock (_gate) job.State = "Running";
      try
      {
        await process.WaitForExitAsync(deadline.Token);
        // After the process exits, the readers get one second to reach end of stream before drain
        // cancels them, so the wait below is bounded.
        drain.CancelAfter(TimeSpan.FromSeconds(1));
        await Task.WhenAll(stdout, stderr);
        lock (_gate) { job.State = process.ExitCode == 0 ? "Completed" : $"Failed ({process.ExitCode})"; job.Output = output.ToString(); }
      }
      catch (OperationCanceledException) when (deadline.IsCancellationRequested)
      {
        // If the process exits between the HasExited check and Kill, the InvalidOperationException
        // is ignored.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
        await Task.WhenAll(stdout, stderr);
        // The Stop token tells a user stop apart from the deadline's own timer.
        lock (_gate) { job.State = job.Stop.IsCancellationRequested ? "Stopped" : "Timed out"; job.Output = output.ToString(); }
      }
    }
    catch (Exception e) { log.LogDebug(e, "Configured Control Deck task failed"); lock (_gate) job.State = "Failed to start"; }
  }

  public void Dispose() { lock (_gate) foreach (Job job in _jobs.Values) job.Stop.Cancel(); }

  public async Task StopAsync()
  {
    Task[] work;
    lock (_gate) { foreach (Job job in _jobs.Values) job.Stop.Cancel(); work = [.. _jobs.Values.Select(j => j.Work).OfType<Task>()]; }
    // Waits at most eight seconds for all runs and swallows the timeout so that shutdown
    // continues.
    try { await Task.WhenAll(work).WaitAsync(TimeSpan.FromSeconds(8)); } catch (TimeoutException) { }
  }

  private sealed class Job
  {
    public Task? Work; public readonly CancellationTokenSource Stop = new();
    public string State = "Starting"; public string Output = "";
  }
}
