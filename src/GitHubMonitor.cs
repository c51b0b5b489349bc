using System.Diagnostics;
using System.Text.Json;

namespace ZenreNo.Agent;

/// <summary>
/// One open pull request. Ci is the head commit's check rollup as GitHub states it (SUCCESS,
/// FAILURE, ERROR, PENDING, EXPECTED), null when the commit has no checks. Updated is Unix
/// milliseconds.
/// </summary>
public sealed record GhPr(string Repo, int Number, string Title, string Url, string Author,
    bool Draft, string? Ci, long Updated);

/// <summary>What the GitHub CLI last said: the user's own open pull requests and the ones
/// waiting for their review. Error is set when the last read failed; the lists keep the
/// last good read then.</summary>
public sealed record GitHubSnapshot(string? User, IReadOnlyList<GhPr> MyPrs,
    IReadOnlyList<GhPr> ReviewRequests, long Updated, string? Error);

/// <summary>
/// The user's pull requests, read through the GitHub CLI (gh), which holds the login, every two
/// minutes. Without gh installed nothing is read and the snapshot stays null.
/// </summary>
public sealed class GitHubMonitor(ILogger<GitHubMonitor> log) : BackgroundService
{
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(2);
    internal const int MaxPrs = 20;

    // One GraphQL call: the viewer's open pull requests and the open ones asking for their review,
    // each with its head commit's check rollup.
    internal const string Query = """
        query {
          viewer {
            login
            pullRequests(first: 20, states: OPEN, orderBy: {field: UPDATED_AT, direction: DESC}) { nodes { ...pr } }
          }
          search(query: "is:pr is:open review-requested:@me archived:false sort:updated-desc", type: ISSUE, first: 20) { nodes { ...pr } }
        }
        fragment pr on PullRequest {
          number title url isDraft updatedAt
          author { login }
          repository { nameWithOwner }
          commits(last: 1) { nodes { commit { statusCheckRollup { state } } } }
        }
        """;

    private volatile GitHubSnapshot? _snap;

    public GitHubSnapshot? Snapshot() => _snap;

    /// <summary>Runs gh with the arguments and gives its standard output. A missing gh, a
    /// non-zero exit or a run over 30 seconds throws.</summary>
    public static async Task<string> Gh(string[] args, CancellationToken ct)
    {
        var path = ToolProcess.Find("gh") ?? throw new FileNotFoundException("the GitHub CLI (gh) is not installed");
        var psi = new ProcessStartInfo(path);
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Never wait on an interactive prompt, and keep the output free of colour codes.
        psi.Environment["GH_PROMPT_DISABLED"] = "1";
        psi.Environment["NO_COLOR"] = "1";
        psi.WorkingDirectory = AppPaths.NeutralCwd;
        var r = await ToolProcess.RunAsync(psi, TimeSpan.FromSeconds(30), ct);
        if (r.ExitCode != 0)
        {
            var why = r.Error.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
            throw new IOException(why ?? $"gh exited with code {r.ExitCode}");
        }
        return r.Output;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (ToolProcess.Find("gh") is not null) await RefreshAsync(ct);
            await Task.Delay(Interval, ct);
        }
    }

    internal async Task RefreshAsync(CancellationToken ct)
    {
        try
        {
            var json = await Gh(["api", "graphql", "-f", "query=" + Query], ct);
            _snap = Parse(json, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            log.LogDebug("github: {Msg}", ex.Message);
            var prior = _snap;
            _snap = prior is null
                ? new GitHubSnapshot(null, Array.Empty<GhPr>(), Array.Empty<GhPr>(), 0, ex.Message)
                : prior with { Error = ex.Message };
        }
        StateSignal.Poke();
    }

    /// <summary>Reads the GraphQL answer. GraphQL errors beside no data throw.</summary>
    internal static GitHubSnapshot Parse(string json, long now)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
        {
            var message = root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array
                && errors.GetArrayLength() > 0 && errors[0].TryGetProperty("message", out var m) ? m.GetString() : null;
            throw new IOException(message ?? "GitHub returned no data");
        }
        var viewer = Prop(data, "viewer");
        return new GitHubSnapshot(Str(viewer, "login"),
            Prs(Prop(Prop(viewer, "pullRequests"), "nodes")),
            Prs(Prop(Prop(data, "search"), "nodes")), now, null);
    }

    private static List<GhPr> Prs(JsonElement nodes)
    {
        var list = new List<GhPr>();
        if (nodes.ValueKind != JsonValueKind.Array) return list;
        foreach (var n in nodes.EnumerateArray())
        {
            // Search results that are not pull requests come back as empty objects.
            if (Str(Prop(n, "repository"), "nameWithOwner") is not { } repo
                || Prop(n, "number") is not { ValueKind: JsonValueKind.Number } num
                || !num.TryGetInt32(out var number)) continue;
            var commit = Prop(Prop(n, "commits"), "nodes") is { ValueKind: JsonValueKind.Array } commits
                && commits.GetArrayLength() > 0 ? Prop(commits[commits.GetArrayLength() - 1], "commit") : default;
            var updated = DateTimeOffset.TryParse(Str(n, "updatedAt"), out var u) ? u.ToUnixTimeMilliseconds() : 0;
            list.Add(new GhPr(repo, number, Str(n, "title") ?? "", Str(n, "url") ?? "",
                Str(Prop(n, "author"), "login") ?? "", Prop(n, "isDraft").ValueKind == JsonValueKind.True,
                Str(Prop(commit, "statusCheckRollup"), "state"), updated));
            if (list.Count >= MaxPrs) break;
        }
        return list;
    }

    private static JsonElement Prop(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;
    private static string? Str(JsonElement e, string name)
        => Prop(e, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
}
