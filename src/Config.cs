/*
 * Holds the agent's settings tree, which System.Text.Json reads, with property initializers
 * supplying defaults and custom converters handling several sections. AgentConfig also narrows the
 * pages each phone sees through its Phones entry. It picks a home page only when that page
 * survives the narrowing and is enabled. ToPublic builds the anonymous projection sent to a phone.
 * Widget queries flatten pages, widgets and enabled stack children into one sequence, so switches
 * like AllowKill and the provider quota checks simply ask whether any enabled page carries a
 * matching widget. DisplayConfig.ForPhone supplies a copy with standby forced off unless the phone
 * is allowed it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenreNo.Agent;

public sealed class AgentConfig
{
  internal const int DefaultLibreHardwareMonitorPort = 8085;

  public string DeviceSerial { get; set; }

  /// <summary>
  /// True when no serial is pinned or the pinned one matches, and the serial is not on the ignore
  /// list. The ignore check uses ordinal comparison, so casing matters. Example: DeviceSerial
  /// empty, serial "A", IgnoredDeviceSerials ["A"] gives false.
  /// </summary>
  internal bool UsesUsbDevice(string serial) => (string.IsNullOrEmpty(DeviceSerial) || DeviceSerial == serial) && !IgnoredDeviceSerials.Contains(serial, StringComparer.Ordinal);

  public string AdbPath { get; set; }

  public IEnumerable<PageConfig> PagesFor(string deviceId)
  {
    // An unknown or null deviceId finds no phone, so ids is null and every page is returned.
    var ids = Phones.FirstOrDefault(p => p.Id == deviceId)?.Pages;
    if (ids == null || ids.Count <= 0) return Pages;
    var chosen = Pages.Where(p => ids.Contains(p.Id)).ToList();
    // A phone whose ids match no page falls back to all pages, so a stale list never leaves the
    // phone empty. The result keeps the order of Pages, not the phone's id order.
    return chosen.Count > 0 ? chosen : Pages;
  }

  public string? HomePageFor(string deviceId)
  {
    var home = Phones.FirstOrDefault(p => p.Id == deviceId)?.HomePage;
    // The home id must name an enabled page within this phone's filtered set. Example: HomePage
    // "stats" while the phone lists only "clock" gives null.
    if (home == null || !PagesFor(deviceId).Any(p => p.Id == home && p.Enabled)) return null;
    return home;
  }

  public object ToPublic(string? deviceId = null, Func<Shortcut, (long?, bool)>? shortcutIcon = null, long? wallpaperRev = null, bool standbyForPhone = false, bool? bridgeExists = null)
  {
    // Standby passes through only when the caller asks for it and a non-empty DeviceSerial is
    // accepted by UsesUsbDevice. Otherwise ForPhone hands back a copy with Standby "off".
    var usesStandby = standbyForPhone && DeviceSerial is { Length: > 0 } serial && UsesUsbDevice(serial);
    // homeAssistant is built only when some widget or stack child of this phone's pages has type
    // "hadash", even on disabled pages or disabled children. mqttActions, by contrast, looks only
    // at enabled pages and enabled children.
    return new
    {
      weather = Weather,
      codexBar = CodexBar,
      night = Night,
      display = Display.ForPhone(usesStandby),
      homePage = HomePageFor(deviceId),
      wallpaperRev = wallpaperRev?.ToString(CultureInfo.InvariantCulture),
      pages = PagesFor(deviceId).Select(p => new
      {
        p.Id,
        p.Title,
        p.Icon,
        p.Enabled,
        p.IdleSec,
        p.Appearance,
        p.PhotoBg,
        p.Upright,
        widgets = (p.Widgets ?? new List<WidgetConfig>()).Select(w => new
        {
          w.Id,
          w.Type,
          w.X,
          w.Y,
          w.W,
          w.H,
          w.Appearance,
          w.Upright,
          w.LandscapeHidden,
          options = StackWidgets.PublicOptions(w),
        }),
      }),
      cameras = Cameras.Sources.Select(c => new { c.Id, c.Fps }),
      shortcuts = Shortcuts.Select(s =>
      {
        // The callback yields (revision, uploaded). Without a callback, iconRev is null and
        // iconUpload false.
        var icon = shortcutIcon?.Invoke(s);
        // toggle is also forced true for the mute and phone-mic builtins. hold only reflects
        // whether LongPress is set. cycle needs both the cycle builtin and a non-empty Cycle list.
        return new
        {
          s.Id,
          s.Label,
          s.Icon,
          s.Color,
          iconSize = s.IconSize,
          toggle = s.Toggle || s.Cmd == "builtin:mute" || s.Cmd == "builtin:phone-mic",
          hold = s.LongPress != null,
          cycle = s.Cmd == "builtin:cycle" && s.Cycle is { Count: > 0 },
          iconRev = icon?.Item1,
          iconUpload = icon?.Item2 ?? false,
        };
      }),
      rules = Rules.Select(r => new { r.Id, r.Name, r.Enabled, r.When, r.Then }),
      charge = new { Charge.Enabled, Charge.Min, Charge.Max, Charge.Reminders, Charge.ReminderAutoDismiss },
      opencode = new { OpenCode.AlwaysCountdownSec },
      workBuddy = new { WorkBuddy.PhoneApprovals, WorkBuddy.Sessions, WorkBuddy.OnlyWhenAway },
      bridge = new { Bridge.Clipboard, Bridge.Notifications, Bridge.CopyCodes, supported = bridgeExists ?? BridgeConfig.PlatformHasBridge },
      homeAssistant = PagesFor(deviceId)
        .SelectMany(p => p.Widgets ?? new List<WidgetConfig>())
        .SelectMany(w => new[] { w }.Concat(StackWidgets.Children(w).Select(c => new WidgetConfig { Type = c.Type })))
        .Any(w => w.Type == "hadash")
          ? new { url = HaAddress.ForPhone(HomeAssistant.Url), alternatives = HaAddress.Alternatives(HaAddress.ForPhone(HomeAssistant.Url), null) }
          : null,
      mqttActions = MqttActions.ForPhone(Mqtt, PagesFor(deviceId)
        .Where(p => p.Enabled)
        .SelectMany(p => p.Widgets ?? new List<WidgetConfig>())
        .SelectMany(w => new[] { w }.Concat(StackWidgets.Children(w).Where(c => c.Enabled).Select(c => new WidgetConfig { Type = c.Type, Options = c.Options })))),
    };
  }

  /// <summary>
  /// Each stack child is rebuilt as a bare WidgetConfig carrying only Type and Options, so its id
  /// and geometry are dropped, while the stack widget itself stays in the sequence. This covers
  /// every page, not one phone's selection, and includes disabled pages unless enabledPagesOnly is
  /// set.
  /// </summary>
  public IEnumerable<WidgetConfig> Widgets(bool enabledPagesOnly = false) =>
    Pages.Where(p => !enabledPagesOnly || p.Enabled)
      .SelectMany(p => p.Widgets ?? new List<WidgetConfig>())
      .SelectMany(w => new[] { w }.Concat(StackWidgets.Children(w).Where(c => c.Enabled).Select(c => new WidgetConfig { Type = c.Type, Options = c.Options })));

  /// <summary>
  /// Any Bool result other than false counts, so a processes widget with no allowKill option still
  /// permits killing.
  /// </summary>
  public bool AllowKill() => Widgets(true).Any(w => w.Type == "processes" && w.Bool("allowKill") != false);

  /// <summary>
  /// Unlike allowKill, showOverview must be explicitly true.
  /// </summary>
  public bool ShowQuotaOverview() => Widgets(true).Any(w => (w.Type == "codexbar" || w.Type == "quotas") && w.Bool("showOverview") == true);

  public bool ShowGrokQuota() => ShowProviderQuota("grok");

  public bool ShowAntigravityQuota() => ShowProviderQuota("antigravity");

  /// <summary>
  /// Only enabled pages count. A clock widget counts only while its status option is not false, and
  /// quotaring matches its single provider string.
  /// </summary>
  private bool ShowProviderQuota(string id) => Widgets(true).Any(w => w.Type switch
  {
    "codexbar" or "quotas" => WidgetIncludesProvider(w, id),
    "clock" => w.Bool("status") != false && WidgetIncludesProvider(w, id),
    "quotaring" => w.Str("provider") == id,
    _ => false,
  });

  /// <summary>
  /// A widget-level "providers" array overrides the global list, and non-string entries are
  /// skipped. An empty array still counts as an array, so it yields false even if
  /// CodexBar.Providers contains the id.
  /// </summary>
  private bool WidgetIncludesProvider(WidgetConfig w, string id)
  {
    if (w.Opt("providers") is { ValueKind: JsonValueKind.Array } providers)
      return providers.EnumerateArray().Any(e => e.ValueKind == JsonValueKind.String && e.GetString() == id);
    return CodexBar.Providers.Any(p => p == id);
  }

  /// <summary>
  /// Serials listed here are rejected by UsesUsbDevice even when they equal DeviceSerial.
  /// </summary>
  public string[] IgnoredDeviceSerials { get; set; } = Array.Empty<string>();
  // 8085 is LibreHardwareMonitor's documented default; some installs use a
  // different port, so this is the escape hatch.
  public int LibreHardwareMonitorPort { get; set; } = DefaultLibreHardwareMonitorPort;
  public bool NvidiaSmi { get; set; } = true;
  public WeatherConfig Weather { get; set; } = new();
  public PingConfig Ping { get; set; } = new();
  public NightConfig Night { get; set; } = new();
  public DisplayConfig Display { get; set; } = new();
  public LanConfig Lan { get; set; } = new();
  public UpdateConfig Updates { get; set; } = new();
  public ClaudeConfig Claude { get; set; } = new();
public ControlDeckConfig Controls { get; set; } = new();
  public List<string> Stocks { get; set; } = new();
  public WorkBuddyConfig WorkBuddy { get; set; } = new();
  public CursorConfig Cursor { get; set; } = new();
  public CodexBarConfig CodexBar { get; set; } = new();
  public AntigravityConfig Antigravity { get; set; } = new();
  public BridgeConfig Bridge { get; set; } = new();
  /// <summary>
  /// Batteries and LlamaSwap are read through their own section converters rather than default
  /// object binding.
  /// </summary>
  [JsonConverter(typeof(BatteriesSectionJsonConverter))]
  public BatteriesConfig Batteries { get; set; } = new();
  public PiConfig Pi { get; set; } = new();
  public GentleShellConfig GentleShell { get; set; } = new();
  [JsonConverter(typeof(LlamaSwapSectionJsonConverter))]
  public LlamaSwapConfig LlamaSwap { get; set; } = new();
  /// <summary>
  /// The JSON name is pinned to "opencode" regardless of the serializer's naming policy.
  /// </summary>
  [JsonPropertyName("opencode")] public OpenCodeConfig OpenCode { get; set; } = new();
  public List<PageConfig> Pages { get; set; } = new();
  public List<Shortcut> Shortcuts { get; set; } = new();
  public List<RuleConfig> Rules { get; set; } = new();
  public ChargeConfig Charge { get; set; } = new();
  public List<PhoneConfig> Phones { get; set; } = new();
  public List<CalendarSource> Calendars { get; set; } = new();
  public List<FeedSource> Feeds { get; set; } = new();
  public PhotoFrameConfig Photos {
    get; set; } = new();
  public CameraConfig Cameras {
    get; set; } = new();
  public HomeAssistantConfig HomeAssistant { get; set; } = new();
  public ObsConfig Obs {
    get; set; } = new();
  public DiscordConfig Discord {
    get; set; } = new();
  public ConsoleConfig Console {
    get; set; } = new();
  public SteamConfig Steam {
    get; set; } = new();
  public SlackConfig Slack {
    get; set; } = new();
  public MqttConfig Mqtt {
    get; set; } = new();
  public PhoneMicConfig PhoneMic {
    get; set; } = new();
}


public sealed class WeatherConfig
{
  /// <summary>
  /// Location defaults apply until the config overrides them. Unit and Model accept their values
  /// through dedicated converters.
  /// </summary>
  public string City { get; set; } = "Tallinn";
  public double Lat { get; set; } = 59.437;
  public double Lon { get; set; } = 24.745;
  [JsonConverter(typeof(WeatherUnitJsonConverter))] public string Unit { get; set; } = "celsius";
  [JsonConverter(typeof(WeatherModelJsonConverter))] public string Model { get; set; } = "";
}


public sealed class NightConfig
{
  public bool Enabled { get; set; } = true;
  /// <summary>
  /// Start and End are "HH:mm" strings, and the defaults put Start before End on the same day.
  /// </summary>
  public string Start { get; set; } = "00:30";
  public string End { get; set; } = "07:30";
  public double Brightness { get; set; } = 0.02;
}



public sealed class PingConfig
{
  public string Host { get; set; } = "1.1.1.1";
  public List<string> Adapters { get; set; } = new();
}



public sealed class WallpaperConfig
{
  public int Blur { get; set; }
  /// <summary>
  /// Blur defaults to 0 and Dim to 45.
  /// </summary>
  public int Dim { get; set; } = 45;
}


public sealed class DisplayConfig
{
  public AppearanceConfig? Appearance { get; set; }
  public bool FinishSound { get; set; } = false;
  /// <summary>
  /// ApprovalSound goes through an opt-in converter and stays false unless set.
  /// </summary>
  [JsonConverter(typeof(OptInBoolJsonConverter))] public bool ApprovalSound { get; set; }

  /// <summary>
  /// Returns this same instance when Standby is already "off" or standby is allowed, otherwise a
  /// shallow MemberwiseClone with Standby "off". The original is never changed, but Appearance and
  /// Wallpaper are shared references, so editing them on the copy edits the config.
  /// </summary>
  public DisplayConfig ForPhone(bool standbyForPhone)
  {
    if (Standby == "off" || standbyForPhone) return this;
    var copy = (DisplayConfig)MemberwiseClone();
    copy.Standby = "off";
    return copy;
  }

  public bool TabletRows { get; set; }
  public bool AutoBrightness { get; set; }
  public bool NightWhenDark { get; set; }
  public bool NightWhenUnreachable { get; set; }
  public bool PixelShift { get; set; }
  public bool ControlsTop { get; set; }
  public int IdleDimMin { get; set; }
  public bool Pin { get; set; } = false;
  public bool HomeScreen { get; set; } = false;
  public bool FollowComputerLock { get; set; }
  public bool WakeOnUnlock { get; set; }
  public bool LockPhoneWithShortcut { get; set; }
  public string? HomePage { get; set; }
  public WallpaperConfig Wallpaper { get; set; } = new();
  public string Language { get; set; } = "auto";
  public bool ShowSeconds { get; set; } = true;
  public string WeekStart { get; set; } = "monday";
  /// <summary>
  /// Hour12 is kept as a string, defaulting to "false", and its converter turns JSON input into
  /// that string form.
  /// </summary>
  [JsonConverter(typeof(Hour12JsonConverter))]
  public string Hour12 { get; set; } = "false";
  public int IdleReturnSec { get; set; } = 90;
  public bool Vibrate { get; set; } = true;
  public bool FinishToast { get; set; } = true;
  public int FinishSoundVolume { get; set; } = 70;
  public bool VolumeKeys { get; set; } = true;
  /// <summary>
  /// With the default "off", ForPhone returns the instance unchanged.
  /// </summary>
  public string Standby { get; set; } = "off";
  public int StandbyGraceSec { get; set; } = 30;
  public string Orientation { get; set; } = "landscape";
  public string Theme { get; set; } = "default";
  public string Accent { get; set; } = "#2dd4bf";
  public bool ArtTint { get; set; } = true;
  public int UnreachableNightDelayMin { get; set; } = 5;
  public bool ProximityWake { get; set; } = true;
  public string PageBar { get; set; } = "dots"; // off | dots | numbers | scroll
  public string PageBarSide { get; set; } = "bottom"; // bottom | top | left | right
  public bool KeepAwake { get; set; } = true;
  public bool OpenOnConnect { get; set; } = true;
  public int SwitchCountdownSec { get; set; } = 3;
  public int TouchGraceSec { get; set; } = 20;
  public int MinDwellSec { get; set; } = 15;
  public int HoldMaxMin { get; set; } = 30;

/// <summary>
/// Codes listed for the Language setting, starting with its default "auto".
/// </summary>
internal static readonly string[] Languages = { "auto", "en", "tr", "de", "fr", "es", "it", "pt", "pt-BR", "ro", "nl", "pl", "ru", "el", "vi", "zh", "ja", "ko", "id", "th", "uk", "hi", "cs", "ar", "zh-Hant" };
}

  public sealed class LanConfig
{
  public bool Enabled { get; set; }
  /// <summary>
  /// Port defaults to 8766, and both tokens stay null unless configured.
  /// </summary>
  public int Port { get; set; } = 8766;
  public string? Token { get; set; }
  public string? WebhookToken { get; set; }
}


  public sealed class UpdateConfig
  {
  /// <summary>
  /// Auto is on unless the config sets it false.
  /// </summary>
  public bool Auto { get; set; } = true;
  public string Repo { get; set; } = "veltarel/zenreno";
}
