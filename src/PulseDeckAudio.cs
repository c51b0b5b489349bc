using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>
/// The Linux sound server (PulseAudio, or PipeWire's pulse server) through pactl: its outputs and
/// inputs, the default of each, every application's stream, moving a stream to another output, and
/// live levels from <see cref="PulseMeters"/> while the phone shows them.
///
/// Ids: an output or input is known by its server name (which players are pinned to), a stream by
/// its index. The server has a single default per direction, so every role reports it and setting
/// any role sets it.
/// </summary>
public sealed partial class PulseDeckAudio : IDisposable
{
    /// A read is shared this long; a fresh read skips it.
    private const long ReadCacheMs = 300;

    private readonly Func<IReadOnlyList<string>, string?> _pactl;
    private readonly PulseMeters? _meters;
    private readonly Func<long> _now;
    private readonly Lock _gate = new();
    private (long At, DeckAudio Audio)? _cache;
    private volatile bool _levelsWanted;
    private volatile bool _answered;

    internal PulseDeckAudio(Func<IReadOnlyList<string>, string?> pactl, PulseMeters? meters, Func<long>? now = null)
    {
        _pactl = pactl;
        _meters = meters;
        _now = now ?? (static () => Environment.TickCount64);
    }

    /// Linux with pactl installed; null elsewhere.
    public static PulseDeckAudio? TryCreate()
    {
        if (!OperatingSystem.IsLinux() || Sh.Which("pactl") is null) return null;
        return new PulseDeckAudio(RunPactl, PulseMeters.TryCreate());
    }

    /// Whether the sound server has answered at least once since start.
    public bool HasAnswered => _answered;

    /// One block of `pactl list` output ("Sink #3" and its fields), or the header-less `pactl info`.
    internal sealed class Block(string kind, int index)
    {
        public string Kind => kind;
        public int Index => index;
        internal readonly Dictionary<string, string> Fields = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, string> Properties = new(StringComparer.Ordinal);
        public string? Field(string name) => Fields.GetValueOrDefault(name);
        public string? Property(string name) => Properties.GetValueOrDefault(name);
    }

    /// Splits pactl's text output (run with LC_ALL=C) into blocks. A field's continuation line
    /// ("balance 0.00" under "Volume:") is joined to it; the "Properties:" section's `key = "value"`
    /// lines go into Properties.
    internal static IReadOnlyList<Block> Parse(string text)
    {
        var blocks = new List<Block>();
        Block? block = null;
        string? field = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Trim().Length == 0) continue;
            var tabs = line.Length - line.TrimStart('\t').Length;
            var header = HeaderRe().Match(line);
            if (tabs == 0 && header.Success)
            {
                blocks.Add(block = new Block(header.Groups[1].Value, int.Parse(header.Groups[2].Value)));
                field = null;
                continue;
            }
            // `pactl info` has no header: its lines are fields of one block.
            if (block is null) blocks.Add(block = new Block("", -1));
            var body = line.Trim();
            if (field == "Properties" && tabs >= 2 && PropertyRe().Match(body) is { Success: true } property)
            {
                block.Properties[property.Groups[1].Value] = property.Groups[2].Value;
                continue;
            }
            var colon = body.IndexOf(':');
            // A line at the field level with a label starts a field; anything deeper continues it.
            if (tabs <= 1 && colon > 0 && !body.StartsWith("balance", StringComparison.Ordinal))
            {
                field = body[..colon];
                block.Fields[field] = body[(colon + 1)..].Trim();
            }
            else if (field is not null && field != "Properties")
                block.Fields[field] += " " + body;
        }
        return blocks;
    }

    /// Whether `pactl info` comes from PipeWire's pulse server rather than PulseAudio itself.
    internal static bool OnPipeWire(string? info) =>
        info is not null && Parse(info).FirstOrDefault()?.Field("Server Name")?.Contains("PipeWire", StringComparison.OrdinalIgnoreCase) == true;

    /// The default output and input names from `pactl info`.
    internal static (string? Sink, string? Source) Defaults(string? info)
    {
        var block = info is null ? null : Parse(info).FirstOrDefault();
        static string? Name(string? value) => value is { Length: > 0 } and not "n/a" and not "@DEFAULT_SINK@" ? value : null;
        return (Name(block?.Field("Default Sink")), Name(block?.Field("Default Source")));
    }

    /// The audio as it is now; null when the sound server does not answer. A fresh read skips the
    /// short cache.
    public DeckAudio? Read(bool fresh = false)
    {
        using (_gate.EnterScope())
            if (!fresh && _cache is (var at, var cached) && _now() - at >= 0 && _now() - at < ReadCacheMs) return cached;
        var audio = ReadCore(_levelsWanted);
        if (audio is null) return null;
        _answered = true;
        using (_gate.EnterScope()) _cache = (_now(), audio);
        return audio;
    }

    /// The audio with every level measured now; an unanswered read is reported as unavailable.
    public DeckAudio LevelsNow() =>
        Read() ?? new DeckAudio(false, "The sound server did not answer (pactl)", [], []);

    /// From now on reads start a meter for each device and stream.
    public void WantLevels() => _levelsWanted = true;

    /// Reads stop starting meters, and the running ones are stopped.
    public void DropLevels()
    {
        _levelsWanted = false;
        _meters?.Retain(new HashSet<string>());
    }

    private DeckAudio? ReadCore(bool measure)
    {
        var info = _pactl(["info"]);
        var list = info is null ? null : _pactl(["list"]);
        if (info is null || list is null) return null;
        var (defaultSink, defaultSource) = Defaults(info);
        var blocks = Parse(list);
        var sinks = blocks.Where(b => b.Kind == "Sink").ToArray();
        var sources = blocks.Where(b => b.Kind == "Source").ToArray();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        double Peak(string key, Func<IReadOnlyList<string>> args)
        {
            keys.Add(key);
            if (_meters is null) return 0;
            return measure ? _meters.Level(key, args) : _meters.Peek(key) ?? 0;
        }
        var devices = new List<DeckDevice>();
        foreach (var sink in sinks)
        {
            if (sink.Field("Name") is not { Length: > 0 } name) continue;
            var monitor = sink.Field("Monitor Source");
            devices.Add(new DeckDevice(name, sink.Field("Description") ?? name, "output", name == defaultSink,
                Volume(sink), sink.Field("Mute") == "yes",
                monitor is { Length: > 0 } and not "n/a" ? Peak("sink:" + name, () => PulseMeters.OutputArgs(monitor)) : 0,
                Channels(sink), true));
        }
        // A sink's monitor is part of that output, not a microphone.
        foreach (var source in sources)
        {
            if (source.Field("Name") is not { Length: > 0 } name
                || source.Field("Monitor of Sink") is { Length: > 0 } and not "n/a"
                || source.Property("device.class") == "monitor") continue;
            devices.Add(new DeckDevice(name, source.Field("Description") ?? name, "input", name == defaultSource,
                Volume(source), source.Field("Mute") == "yes", Peak("source:" + name, () => PulseMeters.OutputArgs(name)),
                Channels(source), true));
        }
        var sinkNames = sinks.Where(s => s.Field("Name") is { Length: > 0 }).ToDictionary(s => s.Index.ToString(), s => s.Field("Name")!);
        var sessions = new List<DeckSession>();
        foreach (var input in blocks.Where(b => b.Kind == "Sink Input"))
        {
            var index = input.Index.ToString();
            var name = input.Property("application.name") ?? input.Property("media.name") ?? "";
            sessions.Add(new DeckSession(index, name, input.Property("application.process.binary"),
                int.TryParse(input.Property("application.process.id"), out var pid) ? pid : 0,
                input.Field("Corked") != "yes", sinkNames.GetValueOrDefault(input.Field("Sink") ?? ""),
                Volume(input), input.Field("Mute") == "yes", Peak("sink-input:" + index, () => PulseMeters.StreamArgs(index))));
        }
        // Meters of devices and streams that went away stop.
        if (measure) _meters?.Retain(keys);
        var defaults = new Dictionary<string, string>(StringComparer.Ordinal);
        // A default source that is a sink's monitor is no listed input, so no input default.
        var defaultInput = devices.Any(d => d.Direction == "input" && d.Id == defaultSource) ? defaultSource : null;
        for (var role = 0; role <= 2; role++)
        {
            if (defaultSink is not null) defaults["output:" + role] = defaultSink;
            if (defaultInput is not null) defaults["input:" + role] = defaultInput;
        }
        return new DeckAudio(true, null, devices, sessions, defaults);
    }

    /// The loudest channel's volume in percent.
    private static int Volume(Block block) => ChannelVolumes(block).DefaultIfEmpty(0).Max();

    private static int[] ChannelVolumes(Block block) =>
        [.. PercentRe().Matches(block.Field("Volume") ?? "").Select(m => int.Parse(m.Groups[1].Value))];

    private static int Channels(Block block) =>
        Math.Max(1, (block.Field("Channel Map") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Length);

    /// Sets an output's or input's volume and/or mute; a channel (0 left, 1 right) changes that
    /// channel alone and keeps the others.
    public bool Device(string id, int? volume, bool? muted, int? channel = null)
    {
        if (Kind(id) is not { } kind) return false;
        try
        {
            if (volume is { } value)
            {
                string[] levels = [value + "%"];
                if (channel is { } c)
                {
                    var block = Parse(_pactl(["list", kind + "s"]) ?? "").FirstOrDefault(b => b.Field("Name") == id);
                    var current = block is null ? [] : ChannelVolumes(block);
                    if (c < 0 || c >= current.Length) return false;
                    levels = [.. current.Select((v, i) => (i == c ? value : v) + "%")];
                }
                if (_pactl(["set-" + kind + "-volume", id, .. levels]) is null) return false;
            }
            return muted is not { } mute || _pactl(["set-" + kind + "-mute", id, mute ? "1" : "0"]) is not null;
        }
        finally { Invalidate(); }
    }

    /// Sets one application stream's volume and/or mute.
    public bool Session(string id, int? volume, bool? muted)
    {
        if (!uint.TryParse(id, out _)) return false;
        try
        {
            if (volume is { } value && _pactl(["set-sink-input-volume", id, value + "%"]) is null) return false;
            return muted is not { } mute || _pactl(["set-sink-input-mute", id, mute ? "1" : "0"]) is not null;
        }
        finally { Invalidate(); }
    }

    /// Makes the device the default of its direction; the role makes no difference here.
    public bool DefaultDevice(string id, int? role = null)
    {
        if (Kind(id) is not { } kind) return false;
        try { return _pactl(["set-default-" + kind, id]) is not null; }
        finally { Invalidate(); }
    }

    /// Moves every stream of the application (by its name or process name) to the output: the count
    /// moved, 0 when it plays nothing, -1 when the server did not answer or refused a move.
    public int Route(string application, string deviceId, CancellationToken ct = default)
    {
        if (Read(true) is not { } audio || !audio.Devices.Any(d => d.Id == deviceId && d.Direction == "output")) return -1;
        var streams = audio.Sessions.Where(s => Matches(s.Name, application) || s.ProcessName is { } p && Matches(p, application)).ToArray();
        var moved = 0;
        try
        {
            foreach (var stream in streams)
            {
                ct.ThrowIfCancellationRequested();
                if (_pactl(["move-sink-input", stream.Id, deviceId]) is null) return -1;
                moved++;
            }
        }
        finally { Invalidate(); }
        return moved;
        static bool Matches(string name, string application) =>
            name.Equals(application, StringComparison.OrdinalIgnoreCase)
            || name.Equals(application + ".exe", StringComparison.OrdinalIgnoreCase);
    }

    /// The default output and the name of its monitor, which carries what it plays.
    public (string Sink, string Monitor)? DefaultMonitor()
    {
        var sink = Defaults(_pactl(["info"])).Sink;
        if (sink is null) return null;
        var monitor = Parse(_pactl(["list", "sinks"]) ?? "").FirstOrDefault(b => b.Field("Name") == sink)?.Field("Monitor Source");
        return monitor is { Length: > 0 } and not "n/a" ? (sink, monitor) : null;
    }

    private void Invalidate()
    {
        using (_gate.EnterScope()) _cache = null;
    }

    /// "sink" or "source" for a device the server lists now; null for any other id.
    private string? Kind(string id) =>
        Read(true)?.Devices.FirstOrDefault(d => d.Id == id)?.Direction switch { "output" => "sink", "input" => "source", _ => null };

    /// pactl with untranslated labels, two seconds at most; null when it fails.
    private static string? RunPactl(IReadOnlyList<string> args)
    {
        if (Sh.Which("pactl") is not { } pactl) return null;
        var psi = new ProcessStartInfo(pactl) { WorkingDirectory = AppPaths.NeutralCwd };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        psi.Environment["LC_ALL"] = "C";
        try
        {
            var result = Task.Run(() => ToolProcess.RunAsync(psi, TimeSpan.FromSeconds(2), CancellationToken.None)).GetAwaiter().GetResult();
            return result.ExitCode == 0 ? result.Output : null;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose() => _meters?.Dispose();

    [GeneratedRegex(@"^(\S.*) #(\d+)$")]
    private static partial Regex HeaderRe();

    [GeneratedRegex(@"^([\w.\-]+) = ""(.*)""$")]
    private static partial Regex PropertyRe();

    [GeneratedRegex(@"(\d+)%")]
    private static partial Regex PercentRe();
}
