using System.IO;
using System.Text.Json;

namespace ZenreNo.Agent;

/// <summary>
/// The handler behind <see cref="Endpoint"/>, and the doorway for Pi and Gentle Shell: an
/// agent-owned extension that asks the agent, which asks the panel of the session the call came
/// from. The hook for Claude lives in <see cref="ClaudeHook"/>; this is the same question asked
/// on behalf of whichever agent the extension sits in.
///
/// The question a tool permission asks does not depend on which agent asks it: a tool, what it
/// would do, yes or no. So both sources share the hook endpoint, the pending-request map and the
/// panel. What differs is the extension's own timeout, which decides how quickly the tool call
/// goes ahead on its own when nobody answers.
/// </summary>
public static class PiHook
{
    /// <summary>
    /// Installed needs both this endpoint and the Marker in the file. If either changes, extensions
    /// already on disk read as hand-written: install refuses to overwrite them and remove leaves
    /// them.
    /// </summary>
    public const string Endpoint = "/api/hooks/pi/permission";
    public const string FileName = "zenreno-approvals.ts";
    internal const string Marker = "// zenreno:pi-approvals";

    /// <summary>
    /// The source names the panel shows and the log records; the extension sends one of them.
    /// </summary>
    public const string PiSource = "Pi";
    /// <summary>
    /// The target label doubles as the source written into the extension. HandleAsync compares
    /// against this exact string, and anything else reads as Pi.
    /// </summary>
    public const string GentleShellSource = "Gentle Shell";

    // ---- where the extension goes ---------------------------------------------------------

    public static List<HookTarget> Targets(string? piAgentDir = null, string? gentleShellDir = null)
    {
        HookTarget Target(string label, string agentDir)
        {
            var path = Path.Combine(agentDir, "extensions", FileName);
            var exists = Directory.Exists(agentDir);
            // Installed is read only for a folder that exists.
            return new(label, path, exists, exists && Installed(path));
        }

        var pi = SessionMonitor.PiAgentDir(piAgentDir ?? Environment.GetEnvironmentVariable("PI_CODING_AGENT_DIR"));
        var gs = Path.GetFullPath(gentleShellDir ?? Path.Combine(Home, ".gentle-shell", "agent"));
        // Gentle Shell runs Pi under its own agent folder, so both may be the same one. A filesystem
        // that folds case can make the two paths one folder spelled either way; that folder is one
        // target, not two copies of the extension.
        return PathComparison.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(pi)), Path.TrimEndingDirectorySeparator(gs))
            ? [Target(GentleShellSource, gs)]
            : [Target(PiSource, pi), Target(GentleShellSource, gs)];
    }

    /// <summary>A filesystem's path comparisons: exact on Linux, caseless where the filesystem is.</summary>
    internal static StringComparer PathComparison => OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Read once, when the type is first used.
    /// </summary>
    static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// The tools the extension forwards. Only these block; reading touches nothing.
    /// </summary>
    internal static readonly string[] DangerousTools = ["bash", "write", "edit"];

    /// <summary>ZenreNo's extension sits in at least one agent folder.</summary>
    public static bool Installed() => Targets().Any(t => t.Installed);

    /// <summary>
    /// True when the file at the path is the file ZenreNo wrote: the marker and the endpoint
    /// together. A file a person wrote by hand carries neither, so install refuses to overwrite it
    /// and remove refuses to delete it.
    /// </summary>
    public static bool Installed(string path)
    {
        try
        {
            // A file that cannot be read counts as not installed. Install then refuses to
            // overwrite it and remove leaves it alone.
            if (!File.Exists(path)) return false;
            var text = File.ReadAllText(path);
            return text.Contains(Marker, StringComparison.Ordinal) && text.Contains(Endpoint, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>
    /// Installs or removes the extension in every agent folder that exists; an absent folder is
    /// skipped rather than invented, and is reported only when nothing was found to install into.
    /// A file a person wrote themselves is never touched; if that is where every target sits, that
    /// is the answer.
    /// </summary>
    public static string? ConfigureAll(bool install, int port, int timeoutSec, string? piAgentDir = null, string? gentleShellDir = null)
    {
        var all = Targets(piAgentDir, gentleShellDir);
        // Only install reports missing folders. Removing with none present succeeds with nothing
        // to do.
        if (install && all.All(t => !t.Exists))
            return "No agent folder to install into: looked in " + string.Join(" and ", all.Select(t => Path.GetDirectoryName(Path.GetDirectoryName(t.Path))));

        string? first = null;
        foreach (var target in all.Where(t => t.Exists))
        {
            var error = Configure(install, port, timeoutSec, target.Path, target.Label);
            // A failure does not stop the loop: later targets are still configured, and only the
            // first error is returned.
            first ??= error;
        }
        return first;
    }

    /// <summary>Installs or removes the extension; null on success, a reason otherwise.</summary>
    internal static string? Configure(bool install, int port, int timeoutSec, string path, string source)
    {
        try
        {
            if (!install)
            {
                // A hand-written file at the path is left in place, and removal still reports
                // success.
                if (Installed(path)) File.Delete(path);
                return null;
            }
            if (File.Exists(path) && !Installed(path))
                return path + " is not ZenreNo's extension; move it away to install the hook";

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The temp file sits in the same folder, so the move is a rename there and the
            // extension file is never seen half-written.
            var temp = Path.Combine(Path.GetDirectoryName(path)!, "." + Path.GetFileName(path) + ".tmp");
            try { AppPaths.WriteAllTextPrivate(temp, ExtensionText(port, timeoutSec, source)); File.Move(temp, path, overwrite: true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// In this $$ raw string single braces stay literal TypeScript; only doubled braces
    /// interpolate. The extension waits five seconds past the clamped timeout: 30 gives 35 * 1000,
    /// and 5 is raised to 10, giving 15 * 1000.
    /// </summary>
    internal static string ExtensionText(int port, int timeoutSec, string source) => $$"""
        {{Marker}}
        // ZenreNo: ask on the phone before {{source}} runs a tool that changes something on this computer.
        // Installed from ZenreNo's settings page; "Remove hook" there deletes this file.
        //
        // Fail-open: ZenreNo closed, no phone, or no answer in time, and the tool call goes ahead as usual.
        const ZENRENO_ENDPOINT = "http://127.0.0.1:{{port}}{{Endpoint}}";
        const ZENRENO_SOURCE = "{{source}}";
        const ZENRENO_TIMEOUT_MS = {{Math.Clamp(timeoutSec, 10, 3600) + 5}} * 1000;
        // Pi's own tool names, mapped to the names the phone card shows. Reading is left alone.
        const ZENRENO_TOOLS: Record<string, string> = { bash: "Bash", write: "Write", edit: "Edit" };
        // only the names above are dangerous: a name that merely exists on every object (toString, constructor) is not
        // node:http rather than fetch: fetch goes through HTTP_PROXY when the runtime honours it, and a proxy must never see
        // the command, the path or the file content this request carries. A loopback connection is made directly.
        import http from "node:http";

        function askZenreNo(body: string, signal: AbortSignal): Promise<any> {
          return new Promise((resolve, reject) => {
            // host, port and path spelled out with a private Agent: no proxy is consulted, whatever the environment says
            const target = new URL(ZENRENO_ENDPOINT);
            const req = http.request({
              host: target.hostname,
              port: target.port,
              path: target.pathname,
              method: "POST",
              headers: { "content-type": "application/json", "content-length": Buffer.byteLength(body) },
              agent: new http.Agent(),
              signal,
            }, (res) => {
              let raw = "";
              res.setEncoding("utf8");
              res.on("data", (chunk) => { raw += chunk; });
              res.on("end", () => { try { resolve(JSON.parse(raw)); } catch (e) { reject(e); } });
              // an answer cut off mid-body is not an answer: settle now, so the tool call goes ahead instead of waiting
              res.on("close", () => { if (!res.complete) reject(new Error("the answer was cut off")); });
              res.on("error", reject);
            });
            req.on("error", reject);
            req.end(body);
          });
        }

        export default function (pi: any) {
          // Pi passes the call's context too: Esc in Pi aborts it, and the phone's card goes with the call
          pi.on("tool_call", async (event: any, ctx: any) => {
            const tool = Object.hasOwn(ZENRENO_TOOLS, event.toolName) ? ZENRENO_TOOLS[event.toolName] : undefined;
            if (!tool) return;
            let answer: any;
            try {
              const aborted = AbortSignal.any([AbortSignal.timeout(ZENRENO_TIMEOUT_MS), ctx?.signal].filter(Boolean));
              const body = await askZenreNo(JSON.stringify({
                hook_event_name: "PermissionRequest",
                source: ZENRENO_SOURCE,
                session_id: "",
                cwd: process.cwd(),
                tool_name: tool,
                tool_input: event.input,
              }), aborted);
              // ZenreNo answers Pi in Pi's own shape: only a Deny comes back as { block: true }
              answer = body?.block === true ? body : undefined;
            } catch {
              return; // no answer of any kind: the call goes on
            }
            if (answer) return { block: true, reason: answer.reason ?? "Denied from the ZenreNo panel." };
          });
        }
        """;

    /// <summary>Which targets exist and whether ZenreNo's extension already sits in them.</summary>
    public sealed record HookTarget(string Label, string Path, bool Exists, bool Installed);

    /// <summary>
    /// The hook's brain, one level along from <see cref="ClaudeHook.HandleAsync"/>: the same
    /// panel, which shows the source of the session the call came from; <c>deny</c> if a panel
    /// says so, nothing otherwise so the agent shows its own.
    /// </summary>
    public static async Task<object?> HandleAsync(JsonElement input, ConfigStore cfg, ApprovalStore approvals, SessionMonitor sessions, CancellationToken aborted)
    {
        // No decision comes back, and the extension then lets the tool call go ahead.
        if (input.ValueKind != JsonValueKind.Object) return null;
        // The extension names its source; anything else in the field reads as Pi, the original one.
        var source = Str(input, "source") == GentleShellSource ? GentleShellSource : PiSource;

        // The switch and the timeout below come from this one snapshot.
        var config = cfg.Get();
        // each source has its own switch: the one in Pi's panel never turns Gentle Shell's doorway
        // off, and the other way round
        var enabled = source == GentleShellSource ? config.GentleShell.PhoneApprovals : config.Pi.PhoneApprovals;
        if (!enabled)
        {
            approvals.Skipped(source, "Ask on the phone is off");
            return null;
        }

        // Pi's extension reads block and reason off the body, so this endpoint must not mirror
        // Claude's permissionDecision wrapper.
        var decision = await ClaudeHook.DecideAsync(input, cfg, approvals, sessions, aborted, source, null, false, config.Claude.TimeoutSec);
        // Only an explicit deny blocks. Every other outcome returns null, which the extension
        // treats as go ahead. The reason matches the extension's own fallback text.
        return decision == "deny" ? new { block = true, reason = "Denied from the ZenreNo panel." } : null;
    }

    /// <summary>
    /// Null when the property is missing or not a string.
    /// </summary>
    static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
