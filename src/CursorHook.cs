/*
 * Bridges Cursor's beforeShellExecution and beforeMCPExecution hooks to phone approval and manages
 * the hooks.json entries that make Cursor call in. An incoming payload is reshaped into the Claude
 * permission-request form and decided by ClaudeHook.DecideAsync under a "cursor:" prefix. The
 * decision is then mapped back to Cursor's allow or deny answer, or to null so that Cursor prompts
 * by itself. The install side edits hooks.json on the host and, through WslHookInstalls, in WSL
 * homes. It adds a curl or PowerShell command that posts the payload to Endpoint. Status checks
 * count how many of the two events hold an entry that IsOurs recognizes.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenreNo.Agent;

/// <summary>Approves Cursor commands and MCP calls from the phone.</summary>
public static class CursorHook
{
  public const string Endpoint = "/api/hooks/cursor/permission";
  private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
  public static readonly string HooksPath = Path.Combine(Home, ".cursor", "hooks.json");
  internal static readonly string[] Events = ["beforeShellExecution", "beforeMCPExecution"];
  internal static readonly string WslInstallsPath = Path.Combine(AppPaths.ConfigDir, "cursor-hook-wsl.json");

  /// <summary>Asks the phone when allowed; null leaves Cursor's own prompt in charge.</summary>
  public static async Task<object?> HandleAsync(JsonElement input, ConfigStore cfg, ApprovalStore approvals,
    SessionMonitor sessions, CancellationToken aborted)
  {
    if (!cfg.Get().Cursor.PhoneApprovals || ToPermissionRequest(input) is not JsonElement request) return null;
    string? decision = await ClaudeHook.DecideAsync(request, cfg, approvals, sessions, aborted, "Cursor", "cursor:", false);
    return Output(decision);
  }

  /// <summary>Returns Cursor's documented answer; null outside the phone's window.</summary>
  internal static object? Output(string? decision) => decision switch
  {
    "allow" or "always" => new { permission = "allow" },
    "deny" => new { permission = "deny", user_message = "Denied from the ZenreNo panel.", agent_message = "The user denied this from the ZenreNo panel on their phone." },
    _ => null
  };

  /// <summary>Reuses the Claude client protocol for Cursor's command and MCP events.</summary>
  internal static JsonElement? ToPermissionRequest(JsonElement input)
  {
    if (input.ValueKind != JsonValueKind.Object) return null;
    // The working directory prefers a non-empty "cwd", then the first workspace_roots entry when
    // that entry is a string, and otherwise an empty string.
    string cwd = Str(input, "cwd") is { Length: > 0 } direct ? direct
      : input.TryGetProperty("workspace_roots", out JsonElement roots) && roots.ValueKind == JsonValueKind.Array
        && roots.EnumerateArray().FirstOrDefault() is JsonElement root && root.ValueKind == JsonValueKind.String ? root.GetString() ?? ""
        : "";
    var request = new JsonObject { ["cwd"] = cwd, ["session_id"] = Str(input, "conversation_id") ?? "" };
    switch (Str(input, "hook_event_name"))
    {
      case "beforeShellExecution":
        string? command = Str(input, "command");
        // A missing or empty command returns null, so no phone decision is made.
        if (command is not { Length: > 0 }) return null;
        request["tool_name"] = "Bash"; request["tool_input"] = new JsonObject { ["command"] = command };
        break;
      case "beforeMCPExecution":
        string server = Str(input, "mcp_server_name") ?? "mcp", tool = Str(input, "tool_name") ?? "tool";
        // MCP calls are named like Claude MCP tools: server "github" with tool "search" becomes
        // "mcp__github__search". Missing names fall back to "mcp" and "tool".
        request["tool_name"] = $"mcp__{server}__{tool}";
        request["tool_input"] = ToolInput(input);
        break;
      default:
        return null;
    }
    return JsonSerializer.SerializeToElement(request);
  }

  private static JsonObject ToolInput(JsonElement input)
  {
    if (!input.TryGetProperty("tool_input", out JsonElement raw)) return [];
    // Object input is reparsed from its raw text into a mutable JsonObject that can be placed in
    // the request.
    if (raw.ValueKind == JsonValueKind.Object) return JsonNode.Parse(raw.GetRawText()) as JsonObject ?? [];
    if (raw.ValueKind != JsonValueKind.String) return [];
    string text = raw.GetString() ?? "";
    // A string holding a JSON object is unwrapped. Any other string, such as "ls" or "[1]", is
    // kept whole under "input".
    try { if (JsonNode.Parse(text) is JsonObject o) return o; }
    catch (JsonException) { }
    return new JsonObject { ["input"] = text };
  }

  private static string? Str(JsonElement e, string name) =>
    e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.String
      ? p.GetString() : null;

  /// <summary>
  /// When the request fails, both variants print nothing and still exit with status zero. The
  /// PowerShell form reads stdin as UTF-8 without a BOM and falls back to $input when stdin is
  /// blank. Both forms allow an hour, which is the upper end of the timeout clamp in Configure.
  /// </summary>
  internal static string HookCommand(int port, bool windows) => !windows
    ? "curl -s --noproxy 127.0.0.1 --max-time 3600 -X POST http://127.0.0.1:" + port + Endpoint
      + " -H \"Content-Type: application/json\" --data-binary \"@-\" || true"
    : "$ProgressPreference = 'SilentlyContinue'; try { $b = ''; if ([Console]::IsInputRedirected) "
      + "{ $b = (New-Object IO.StreamReader([Console]::OpenStandardInput(), (New-Object Text.UTF8Encoding $false))).ReadToEnd() }; "
      + "if (-not $b.Trim()) { $e = Get-Variable -Name input -ValueOnly -ErrorAction SilentlyContinue; if ($e) { $b = @(foreach ($l in $e) { $l }) -join ' ' } }; "
      + "$r = Invoke-WebRequest -UseBasicParsing -Method Post -Uri 'http://127.0.0.1:" + port + Endpoint + "' "
      + "-ContentType 'application/json; charset=utf-8' -Body ([Text.Encoding]::UTF8.GetBytes($b)) -TimeoutSec 3600; [Console]::Out.Write($r.Content) } catch { }; exit 0";

  public static object Status(bool wsl) => Status(wsl, HooksPath, () => WslHomes.Running(), WslInstallsPath);

  /// <summary>Cursor can be host and WSL at once; an install only reaches its own.</summary>
  internal static object Status(bool wsl, string native, Func<IReadOnlyList<WslHomes.Entry>> running, string installsPath)
  {
    var remembered = Remembered(installsPath);
    var (found, offline) = WslHookInstalls.Targets(wsl, running, remembered, ".cursor", "hooks.json");
    // The host path is always listed. A running WSL path appears only when it holds one of our
    // entries or is a remembered install. Offline remembered paths are reported as installed and
    // complete without being read.
    var paths = new[] { native }.Concat(found).Select(p =>
      {
        int count = Count(p);
        bool known = remembered.Contains(p, WslHookInstalls.PathComparer);
        return new { path = p, installed = count > 0 || known, complete = count == Events.Length, running = true };
      })
      .Where(p => p.path == native || p.installed)
      .Concat(offline.Select(p => new { path = p, installed = true, complete = true, running = false })).ToList();
    return new { installed = paths.Any(p => p.installed), paths };
  }

  public static string? ConfigureAll(bool install, int port, int timeoutSec, bool wsl) =>
    ConfigureAll(install, port, timeoutSec, wsl, (HooksPath, OperatingSystem.IsWindows()), () => WslHomes.Running(), WslInstallsPath);

  internal static string? ConfigureAll(bool install, int port, int timeoutSec, bool wsl,
    (string path, bool windows) native, Func<IReadOnlyList<WslHomes.Entry>> running, string installsPath,
    Func<IReadOnlyList<string>, string>? restrict = null) =>
    WslHookInstalls.ConfigureAll(install, wsl, running, installsPath, ".cursor", "hooks.json",
      () => ConfigureAll(install, port, timeoutSec, [(native.path, native.windows)]),
      (path, home, wrote) => Configure(install, port, timeoutSec, path, false, home, wrote), restrict);

  internal static IReadOnlyList<string> Remembered(string installsPath) => WslHookInstalls.Remembered(installsPath);

  internal static string? ConfigureAll(bool install, int port, int timeoutSec, IReadOnlyList<(string path, bool windows)> targets)
  {
    string? firstError = null;
    foreach (var (path, windows) in targets)
    {
      string? error = Configure(install, port, timeoutSec, path, windows);
      // Every target is attempted, and only the first error is returned, prefixed with its path.
      if (error != null && firstError == null) firstError = path + ": " + error;
    }
    return firstError;
  }

  internal static bool Installed(string path) => Count(path) == Events.Length;
  /// <summary>Both events of the host's hooks.json hold our entry.</summary>
  public static bool InstalledAll() => Installed(HooksPath);
  internal static bool HasAny(string path) => Count(path) > 0;

  private static int Count(string path)
  {
    try
    {
      if (!File.Exists(path)) return 0;
      // Comments and trailing commas are accepted. Any read or parse failure counts as zero
      // entries instead of throwing.
      JsonNode? root = JsonNode.Parse(File.ReadAllText(path), null,
        new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
      return root is JsonObject obj && obj["hooks"] is JsonObject hooks
        ? Events.Count(ev => hooks[ev] is JsonArray list && list.Any(IsOurs)) : 0;
    }
    catch { return 0; }
  }

  internal static bool IsOurs(JsonNode? hook) => ClaudeHook.IsOurs(hook, Endpoint);

  /// <summary>One shape failure must not stop the other platform's host file.</summary>
  internal static string? Configure(bool install, int port, int timeoutSec, string path, bool windows, string? reachable = null, Action<string>? wrote = null)
  {
    try
    {
      string? original;
      // A missing file or directory is treated as no content rather than as an error.
      try { original = File.ReadAllText(path); } catch (Exception x) when (x is FileNotFoundException or DirectoryNotFoundException) { original = null; }
      if (original == null && WslHookInstalls.UnreadableEntry(path))
        throw new InvalidDataException("hooks.json is a link Windows cannot follow; add the hook inside the distro");
      // Removing from a blank file changes nothing.
      if (!install && original is not null && string.IsNullOrWhiteSpace(original)) return null;
      JsonObject root;
      if (original != null)
      {
        root = string.IsNullOrWhiteSpace(original) ? [] : (JsonNode.Parse(original, null,
          new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
          as JsonObject ?? throw new InvalidDataException("hooks.json is not a JSON object"));
        // During removal the file is left unwritten, with no backup, unless it holds our entry in
        // some hooks list or has a shape problem that the checks below report.
        if (!install && !(root["hooks"] is { } present && (present is not JsonObject h || !Events.All(ev => h[ev] is not { } n || n is JsonArray)))
          && (root["hooks"] is not JsonObject c || !c.Any(ev => ev.Value is JsonArray l && l.Any(IsOurs)))) return null;
        // The previous text is saved beside the file before any change is written.
        AppPaths.WriteAllTextPrivate(path + ".zenreno.bak", original);
        wrote?.Invoke(path + ".zenreno.bak");
      }
      else
      {
        // With no file, removal succeeds when there is no reachable directory to check or that
        // directory exists. Otherwise the unreachable home is reported rather than silently
        // skipped.
        if (!install) return reachable == null || Directory.Exists(reachable) ? null
          : $"not removed, {reachable} cannot be reached";
        root = [];
      }
      if (root["hooks"] is { } heading && heading is not JsonObject)
        throw new InvalidDataException("\"hooks\" in hooks.json is not a JSON object");
      var hooks = root["hooks"] as JsonObject ?? [];
      foreach (string ev in Events)
      {
        if (hooks[ev] is { } existing && existing is not JsonArray)
          throw new InvalidDataException($"\"{nameof(hooks)}.{ev}\" in {nameof(hooks)}.json is not a list");
        var list = hooks[ev] as JsonArray ?? [];
        // Dropping our earlier entries first keeps exactly one per event on reinstall and leaves
        // other hooks in place.
        foreach (JsonNode? hook in list.Where(IsOurs).ToList()) list.Remove(hook);
        if (install)
          list.Add(new JsonObject { ["command"] = HookCommand(port, windows),
            ["timeout"] = Math.Clamp(timeoutSec, 10, 3600) + 15 });
        // Empty lists and an empty hooks object are removed rather than written out. Newly created
        // containers are attached only when they are not already in the tree.
        if (list.Count > 0) { if (!ReferenceEquals(hooks[ev], list)) hooks[ev] = list; }
        else hooks.Remove(ev);
      }
      if (hooks.Count > 0) { if (!ReferenceEquals(root["hooks"], hooks)) root["hooks"] = hooks; }
      else root.Remove(nameof(hooks));
      // Version 1 is added only when hooks remain and no version is set. An existing version is
      // kept.
      if (root["hooks"] != null && root["version"] == null) root["version"] = 1;
      Directory.CreateDirectory(Path.GetDirectoryName(path)!);
      // The new text goes to a .tmp sibling that is then moved over the target. If the move fails,
      // the temp file is deleted and the error is rethrown to the outer catch.
      string tmp = path + ".tmp";
      AppPaths.WriteAllTextPrivate(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
      try { File.Move(tmp, path, overwrite: true); } catch { try { File.Delete(tmp); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { } throw; }
      wrote?.Invoke(path);
      return null;
    }
    catch (Exception e) { return e.Message; }
  }
}
