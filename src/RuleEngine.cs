/*
 * Runs user-defined WHEN/THEN rules in a background loop: after a 3 s start delay, ExecuteAsync
 * calls Evaluate once a second. Evaluate reads the current rule list, reconciles per-rule state in
 * _states, asks Check whether each condition holds, and then calls Do or Undo. Do and Undo act
 * through PushStore, Shortcuts and AudioControl. Firing times in _fired are kept apart from
 * _states, so a cooldown survives an edit or a pause. The static helpers (Allowed, InWindow,
 * Compare, Stale) take the time as a parameter. The process list, idle time and front app are
 * cached for a few seconds so that per-second passes stay cheap.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenreNo.Agent;

/// <summary>
/// WHEN/THEN automations, evaluated once a second. A rule's action is a page
/// overlay, a notification, a push value or a shortcut; rules that hold while
/// their condition matches are switched back when it stops matching.
/// </summary>
public sealed partial class RuleEngine : BackgroundService
{
 readonly ConfigStore _config;
 readonly PushStore _push;
 readonly SessionMonitor _sessions;
 readonly MediaMonitor _media;
 readonly SystemMonitor _system;
 readonly PrivacyMonitor _privacy;
 readonly CalendarMonitor _calendar;
 readonly ObsMonitor _obs;
 readonly QuotaMonitor _quotas;
 readonly GitHubMonitor _github;
 readonly BatteryMonitor _batteries;
 readonly PingMonitor _ping;
 readonly AudioControl _audio;
 readonly ILogger<RuleEngine> _log;

 /// <summary>
 /// When a cpu-above or cpu-temp-above rule sets no ForSec, its condition must hold this many
 /// seconds before the rule fires.
 /// </summary>
 const int CpuSustainSec=15;
 /// <summary>
 /// A condition must stay false this long before an active rule is released.
 /// </summary>
 public const int ReleaseSec=4;
 /// <summary>
 /// Keyed by rule id. An entry is dropped whenever its rule disappears or changes, which resets its
 /// timers and subjects.
 /// </summary>
 readonly Dictionary<string,RuleState> _states;
 /// <summary>
 /// Last firing time per rule id in Unix ms. Entries are never removed here, so a cooldown still
 /// applies after a rule is edited or re-enabled.
 /// </summary>
 readonly Dictionary<string,long> _fired;
 /// <summary>
 /// Replaced by a fresh array at the end of each pass, so callers of Active() always get a complete
 /// list.
 /// </summary>
 volatile string[] _active;
 /// <summary>
 /// Pause deadline in Unix ms, read and written through Interlocked; 0 or a past time means not
 /// paused.
 /// </summary>
 long _pausedUntil;
 /// <summary>
 /// Cached process names and the TickCount64 at which they were read.
 /// </summary>
 HashSet<string>? _procs;long _procsAt;
 double _idle;long _idleAt;

 /// <summary>
 /// Indexed by (int)DayOfWeek, where Sunday is 0.
 /// </summary>
 static readonly string[] DayNames = { "sun", "mon", "tue", "wed", "thu", "fri", "sat" };
 /// <summary>
 /// Monday-first order used for the output of NormalizeDays.
 /// </summary>
 static readonly string[] WeekOrder = { "mon", "tue", "wed", "thu", "fri", "sat", "sun" };

 public RuleEngine(ConfigStore config, PushStore push, SessionMonitor sessions, MediaMonitor media, SystemMonitor system, PrivacyMonitor privacy, CalendarMonitor calendar, ObsMonitor obs, QuotaMonitor quotas, GitHubMonitor github, BatteryMonitor batteries, PingMonitor ping, AudioControl audio, ILogger<RuleEngine> log)
  {
   _config=config;_push=push;_sessions=sessions;_media=media;_system=system;_privacy=privacy;_calendar=calendar;_obs=obs;_quotas=quotas;_github=github;_batteries=batteries;_ping=ping;_audio=audio;_log=log;
   _states=new Dictionary<string,RuleState>();_fired=new Dictionary<string,long>();_active=Array.Empty<string>();
   // Baseline for push-stale rules, so a key that has never been pushed is not stale straight
   // after start.
   StartedAtMs=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
   // Sets the last KWin lookup far in the past, so the first KWin() call tries at once. Halving
   // long.MinValue keeps the subtraction from TickCount64 from overflowing.
   _kwinLookedAt=long.MinValue/2;
  }

 public IReadOnlyList<string> Active()=>_active;
 /// <summary>
 /// An expired deadline reads as null, so a pause ends without any reset.
 /// </summary>
 public long? PausedUntil(){long u=Interlocked.Read(ref _pausedUntil);return u>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()?u:null;}
 /// <summary>
 /// A pause is capped at 1440 minutes: Pause(2000) pauses for 24 h. Zero or a negative value clears
 /// the pause.
 /// </summary>
 public void Pause(int minutes){Interlocked.Exchange(ref _pausedUntil,minutes>0?DateTimeOffset.UtcNow.AddMinutes(Math.Min(minutes,1440)).ToUnixTimeMilliseconds():0);
  if(minutes<=0)_log.LogInformation("rules resumed");else _log.LogInformation("rules paused for {Min} min",minutes);}

 protected override async Task ExecuteAsync(CancellationToken ct)
  {
   await Task.Delay(3000,ct);
   while(!ct.IsCancellationRequested)
    {
     // A failing pass is logged and skipped; the loop goes on with the next second.
     try{Evaluate();}catch(Exception e){_log.LogWarning("rules: {Msg}",e.Message);}
     await Task.Delay(1000,ct);
    }
  }

 /// Is the rule's weekly schedule satisfied at this local moment. No days
 /// mean every day, no window means any time; both are checked against the
 /// same moment.
 public static bool Allowed(RuleConfig r,DateTime now)=>OnDay(r.Days,now.DayOfWeek)&&(string.IsNullOrWhiteSpace(r.During)||InWindow(r.During,now.TimeOfDay));

 /// <summary>
 /// Entries are trimmed and compared case-insensitively with three-letter names. A word like
 /// "weekdays" matches no day here unless NormalizeDays has expanded it first.
 /// </summary>
 public static bool OnDay(string days,DayOfWeek day)=>string.IsNullOrWhiteSpace(days)||days.Split(',',StringSplitOptions.TrimEntries).Contains(DayNames[(int)day],StringComparer.OrdinalIgnoreCase);

 /// "weekdays"/"weekends"/names in any order, de-duplicated, Monday first;
 /// unknown names are dropped, and no day or all seven mean no restriction.
 public static string? NormalizeDays(string? days)
  {
   if(string.IsNullOrWhiteSpace(days))return null;
   // Splits on commas, spaces or semicolons after lowercasing. The set drops duplicates.
   var set=days.ToLowerInvariant().Split(new[]{',',' ',';'},StringSplitOptions.RemoveEmptyEntries).ToHashSet();
   if(set.Remove("weekdays"))set.UnionWith(new[]{"mon","tue","wed","thu","fri"});
   if(set.Remove("weekends"))set.UnionWith(new[]{"sat","sun"});
   // Filtering through WeekOrder both drops unknown words and sorts. For example, "Fri weekends
   // mon" gives "mon,fri,sat,sun".
   var ordered=WeekOrder.Where(set.Contains).ToList();
   return ordered.Count is 0 or 7?null:string.Join(',',ordered);
  }

 /// <summary>
 /// One pass over the enabled rules. A rule fires once its condition (inside its schedule) has
 /// held for SustainSec and its cooldown since the last firing has passed; it is released once the
 /// condition has been false for ReleaseSec, and a held rule is then undone. Event rules fire
 /// again for each new subject while they stay active. A pause releases every rule at once.
 /// </summary>
 void Evaluate()
  {
   var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
   // While paused, the list is empty, so the reconcile loop below releases every rule and undoes
   // each held one. DistinctBy keeps the first rule of each id.
   var rules=PausedUntil() is null?_config.Get().Rules.Where(r=>r.Enabled&&!string.IsNullOrWhiteSpace(r.Id)).DistinctBy(r=>r.Id).ToList():new List<RuleConfig>();
   // Rules removed, disabled, edited or paused are released under their old settings.
   foreach(var (id,st) in _states.ToList())
    {
     var cur=rules.FirstOrDefault(r=>r.Id==id);
     // A rule counts as unchanged when it is the same instance or serializes to the same JSON.
     // Otherwise its held action is undone with the stored settings, before the new ones apply.
     if(cur is not null&&(ReferenceEquals(cur,st.Rule)||JsonSerializer.Serialize(cur)==JsonSerializer.Serialize(st.Rule)))continue;
     if(st.Active&&st.Rule.WhileActive)Undo(st.Rule);
     _states.Remove(id);
    }
   // The schedule is checked in local time, while the timers use UTC milliseconds.
   var local=DateTime.Now;
   foreach(var r in rules)
    {
     if(!_states.TryGetValue(r.Id,out var st))_states[r.Id]=st=new RuleState(r);
     IReadOnlyList<(string Key,string Title)>? subjects=null;
     // Outside its schedule a rule counts as not matched, so leaving the window also releases it
     // after ReleaseSec.
     var (matched,detail)=Allowed(r,local)?Check(r,out subjects):(false,"");
     if(!matched)
      {
       st.TrueSince=0;
       if(st.FalseSince==0)st.FalseSince=now;
       // With ReleaseSec at 4, a condition that turns false is released on the first pass at least
       // 4000 ms later. Clearing Subjects lets the next occurrence fire for the same events again.
       if(st.Active&&now-st.FalseSince>=ReleaseSec*1000)
        {st.Active=false;st.Subjects.Clear();if(r.WhileActive)Undo(r);}
       continue;
      }
     st.FalseSince=0;
     if(st.TrueSince==0)st.TrueSince=now;
     if(!st.Active)
      {
       // TrueSince is reset on any unmatched pass, so the sustain time must be unbroken. For
       // example, cpu-above without ForSec needs 15 s of matching passes.
       if(now-st.TrueSince<SustainSec(r)*1000L)continue;
       // The cooldown counts from the last firing; CooldownMin 5 means 300000 ms. TrueSince keeps
       // its value meanwhile, so the rule fires on the first pass after the cooldown ends.
       if(r.CooldownMin>0&&_fired.TryGetValue(r.Id,out var last)&&now-last<r.CooldownMin*60000L)continue;
       st.Active=true;_fired[r.Id]=now;
       // Subjects present at the first firing are recorded here, so the loop below does not fire
       // them again one by one.
       if(subjects is not null)foreach(var s in subjects)st.Subjects.Add(s.Key);
       Do(r,detail);
      }
     else if(subjects is not null)
      // An event that joins while the rule is active fires on its own.
      foreach(var s in subjects)if(st.Subjects.Add(s.Key))Do(r,s.Title);
    }
   // Ids of active rules, taken from the state entries that survived reconciling.
   _active=_states.Values.Where(s=>s.Active).Select(s=>s.Rule.Id).ToArray();
  }

 /// Fire immediately, ignoring conditions (the assistant's test button).
 public void Test(RuleConfig rule)=>Do(rule,"test");

 void Do(RuleConfig r,string detail)
  {
   switch(r.Then)
    {
     case "goto":
      // Nothing is emitted without a page. The payload carries the rule id and the hold flag,
      // which the "back" event from Undo later refers to.
      if(!string.IsNullOrWhiteSpace(r.Page))_push.Emit("goto",JsonSerializer.SerializeToElement(new{page=r.Page,rule=r.Id,hold=r.WhileActive,name=string.IsNullOrEmpty(r.Name)?null:r.Name,detail,priority=r.Priority,countdown=r.CountdownSec}));
      break;
     case "notify":
      var title=string.IsNullOrEmpty(r.Name)?"ZenreNo":r.Name!;
      // Text may embed {detail}. Without text, the detail itself is the message.
      var msg=string.IsNullOrWhiteSpace(r.Text)?detail:r.Text!.Replace("{detail}",detail);
      // Level defaults to "info", and wake is set only for "warn" or "error".
      _push.Emit("notify",JsonSerializer.SerializeToElement(new{title,text=msg,level=r.Level??"info",wake=r.Level is "warn"or"error"}));
      break;
     case "push":
      // A missing or invalid key makes the action do nothing.
      if(string.IsNullOrWhiteSpace(r.Key)||!PushStore.ValidKey(r.Key))break;
      // With no PushValue the key is set to "true". {detail} is replaced before the value is
      // parsed.
      var v=(r.PushValue??"true").Replace("{detail}",detail);
      _push.Set(r.Key,PushStore.ParseValue(v));
      break;
     case "shortcut":
      if(!string.IsNullOrWhiteSpace(r.Shortcut))
       {
        var cfg=_config.Get();
        if(r.WhileActive)//a held rule does not start a toggle (or mute) that is already on
         {var s=cfg.Shortcuts.FirstOrDefault(s=>s.Id==r.Shortcut);if(s is not null&&(s.Toggle||s.Cmd=="builtin:mute")&&Shortcuts.State(s,_push,_audio)==true)break;}
        // A failing shortcut is only logged; the rule stays active.
        var ruleErr=Shortcuts.Run(cfg,r.Shortcut,_log,_push,_audio);
        if(ruleErr!=null)_log.LogWarning("rule {Id}: {Error}",r.Id,ruleErr);
       }
      break;
     default: // "night" and unknown actions do nothing here
      break;
    }
  }

 /// <summary>
 /// Reverses what Do did, for rules held while active; notify rules have nothing to undo.
 /// </summary>
 void Undo(RuleConfig r)
  {
   // Goto rules ask the client to go back from the overlay they raised.
   if(r.Then=="goto")_push.Emit("back",JsonSerializer.SerializeToElement(new{rule=r.Id}));
   else if(r.Then=="push"&&!string.IsNullOrWhiteSpace(r.Key))_push.Remove(r.Key);
   // Only a toggle (or mute) is switched back, and only when it is not
   // already off: running it again is what turns it off.
   else if(r.Then=="shortcut")
    {
     var cfg=_config.Get();
     var sc=cfg.Shortcuts.FirstOrDefault(s=>s.Id==r.Shortcut);
     // Also returns when the shortcut id no longer exists in the current config.
     if(sc is null||!(sc.Toggle||sc.Cmd=="builtin:mute")||Shortcuts.State(sc,_push,_audio)==false)return;
     //another active rule on the same shortcut still holds it
     if(_states.Values.Any(o=>!ReferenceEquals(o.Rule,r)&&o.Active&&o.Rule.WhileActive
        &&o.Rule.Then=="shortcut"&&o.Rule.Shortcut==r.Shortcut))return;
     // Running the toggle a second time is what switches it off.
     var err=Shortcuts.Run(cfg,sc.Id,_log,_push,_audio);
     if(err!=null)_log.LogWarning("rule {Id}: could not switch {Shortcut} back off: {Error}",r.Id,sc.Id,err);
    }
  }

 /// <summary>
 /// An explicit ForSec wins. Otherwise cpu kinds get 15 s and every other kind fires on its first
 /// matching pass.
 /// </summary>
 internal static int SustainSec(RuleConfig rule)=>rule.ForSec>0?rule.ForSec:rule.When is "cpu-above"or"cpu-temp-above"?CpuSustainSec:0;

 /// <summary>
 /// The value is rounded, with a default of 10, and clamped to 1..120: 0.4 becomes 1 and 200
 /// becomes 120.
 /// </summary>
 internal static int CalendarSoonMinutes(double? value)=>(int)Math.Clamp(Math.Round(value??10),1,120);
 /// <summary>
 /// Default limit 85 °C. A missing temperature never matches.
 /// </summary>
 internal static (bool Matched,string Detail) CpuTempAbove(double? temp,double? limit)
  =>temp is double t&&t>=(limit??85)?(true,$"CPU {temp:0} °C"):(false,"");

 /// <summary>
 /// The report must be younger than PhoneReportFreshMs (3 min), and its temperature at or above the
 /// limit (default 40 °C).
 /// </summary>
 internal static (bool Matched,string Detail) PhoneBatteryTempAbove(PhoneBatteryReport? report,double? limit,long nowMs)
  =>report?.Temp is double temp&&nowMs-report.At<PhoneReportFreshMs&&temp>=(limit??40)?(true,$"Phone battery {temp:0} °C"):(false,"");

 (bool Matched,string Detail) Check(RuleConfig r,out IReadOnlyList<(string Key,string Title)>? subjects)
  {
   subjects=null;
   // With no Match, names is empty, which most kinds below treat as matching anything.
   var name=r.Match?.Trim()??"";//pipe-separated match terms
   var names=name.Split('|',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
   switch(r.When)
    {
     case "session-waiting":case "session-busy":
      // Takes the first session in the wanted status whose project contains a term or whose tool
      // equals one.
      var s=_sessions.Snapshot().FirstOrDefault(s=>s.Status==(r.When=="session-waiting"?"waiting":"busy")
       &&(names.Length==0||names.Any(n=>s.Project.Contains(n,StringComparison.OrdinalIgnoreCase)||s.Tool.Equals(n,StringComparison.OrdinalIgnoreCase))));
      return s is null?(false,""):(true,r.When=="session-waiting"?s.Project+": "+(s.WaitingFor??"needs you"):s.Project+" is working");
     case "media-playing":
      var m=_media.Snapshot();
      var playing=m is not null&&m.Playing&&(names.Length==0||names.Any(n=>m.App.Contains(n,StringComparison.OrdinalIgnoreCase)));
      return playing?(true,string.IsNullOrEmpty(m!.Artist)?m.Title:m.Title+" · "+m.Artist):(false,"");
     case "process-running":
      var procs=Processes();//process names carry no ".exe" and may be clipped at 15 characters: match either way
      // A ".exe" suffix is stripped. A term also matches a 15-character listed name that it starts
      // with, covering clipped names like "verylongprocessname".
      var p=names.Select(n=>n.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)?n[..^4]:n)
       .FirstOrDefault(n=>procs.Contains(n)||procs.Any(p=>p.Length>=15&&n.StartsWith(p,StringComparison.OrdinalIgnoreCase)));
      return p is null?(false,""):(true,p);
     case "app-in-front":
      var front=FrontApp();
      // Unlike most kinds, an empty Match never matches here.
      return front is not null&&names.Any(n=>front.Contains(n,StringComparison.OrdinalIgnoreCase))?(true,front):(false,"");
     case "camera-in-use":case "mic-in-use":
      var priv=_privacy.Snapshot();
      var apps=r.When=="mic-in-use"?priv?.MicApps??Array.Empty<string>():priv?.CameraApps??Array.Empty<string>();
      var hit=apps.FirstOrDefault(a=>names.Length==0||names.Any(n=>a.Contains(n,StringComparison.OrdinalIgnoreCase)));
      return hit is null?(false,""):(true,hit);
     case "obs-live":
      var o=_obs.Snapshot();
      // Live alone decides the match; the detail reads recording whenever Streaming is false.
      return !_obs.Live?(false,""):(true,o.Streaming?"OBS is streaming":"OBS is recording");
     case "calendar-event":
      var current=_calendar.Current(names);
      return current is null?(false,""):(true,current.Title);
     case "calendar-soon":
      var soon=_calendar.StartingSoon(names,CalendarSoonMinutes(r.Value));
      if(soon.Count==0)return(false,"");
      // Keys join source, start and title, so each event gets its own notification once per
      // occurrence while the rule stays active.
      subjects=soon.Select(e=>($"{e.Source}|{e.Start}|{e.Title}",e.Title)).ToList();
      return(true,string.Join(" · ",soon.Select(e=>e.Title)));
     case "cpu-temp-above":
      return CpuTempAbove(_system.Snapshot()?.CpuTemp,r.Value);
     case "phone-battery-temp-above":
      return PhoneBatteryTempAbove(ChargeGuard.LastReport,r.Value,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
     case "cpu-above":
      var cpu=_system.Snapshot()?.Cpu;
      // Default limit 85 percent.
      return cpu is double c&&c>=(r.Value??85)?(true,$"CPU {cpu:0}%"):(false,"");
     case "idle":
      var idle=IdleSeconds();
      // Value is in minutes (default 5), compared with seconds: 5 means 300 s.
      return idle>=(r.Value??5)*60?(true,$"away for {r.Value??5:0} min"):(false,"");
     case "time":
      // This kind reads its window from Match, not from During.
      return InWindow(name,DateTime.Now.TimeOfDay)?(true,name):(false,"");
     case "quota-above":
      var lim=r.Value??80;
      // The first matching quota that has a limit at or above the threshold (default 80) wins, and
      // its highest such limit is reported.
      foreach(var q in _quotas.Snapshot())if(names.Length==0||names.Any(n=>q.Id.Contains(n,StringComparison.OrdinalIgnoreCase)||q.Name.Contains(n,StringComparison.OrdinalIgnoreCase)))
       {var l=q.Limits.Where(l=>l.Percent>=lim).OrderByDescending(l=>l.Percent).FirstOrDefault();
        if(l is not null)return(true,$"{q.Name} {l.Label} {l.Percent:0}%");}
      return(false,"");
     case "review-requested":
      var prs=(_github.Snapshot()?.ReviewRequests??Enumerable.Empty<GhPr>()).Where(p=>!p.Draft&&(names.Length==0||names.Any(n=>p.Repo.Contains(n,StringComparison.OrdinalIgnoreCase)))).ToList();
      // Draft pull requests are skipped. Several matches give a count; one match gives
      // repo#number.
      return prs.Count==0?(false,""):(true,prs.Count>1?$"{prs.Count} reviews waiting":$"{prs[0].Repo}#{prs[0].Number}");
     case "ci-failed":
      var mine=(_github.Snapshot()?.MyPrs??Enumerable.Empty<GhPr>())
       .FirstOrDefault(p=>p.Ci?.ToUpperInvariant() is "FAILURE"or"ERROR"&&(names.Length==0||names.Any(n=>p.Repo.Contains(n,StringComparison.OrdinalIgnoreCase))));
      return mine is null?(false,""):(true,$"CI failed: {mine.Repo}#{mine.Number}");
     case "battery-low":
      var lvl=r.Value??20;
      // A device whose Charging is unknown (null) counts as not charging.
      var d=_batteries.Snapshot().FirstOrDefault(d=>d.Level<=lvl&&d.Charging!=true&&(names.Length==0||names.Any(n=>d.Name.Contains(n,StringComparison.OrdinalIgnoreCase))));
      return d is null?(false,""):(true,$"{d.Name} {d.Level}%");
     case "ping-high":
      //Fires on a round trip at or above the limit, or as unreachable when
      //there is no round trip or half the packets or more are lost.
      var pg=_ping.Snapshot();var max=r.Value??150;
      if(pg is null)return(false,"");
      if(pg.Ms is not double roundTripMs||pg.LossPct>=50)return(true,pg.Host+" unreachable");
      return roundTripMs>=max?(true,$"{pg.Host} {pg.Ms:0} ms"):(false,"");
     case "always":
      return(true,"");
     case "push":
      // Match holds the push key, and Arg the stale interval in seconds.
      if(r.Op=="stale")return string.IsNullOrEmpty(name)?(false,""):
        Stale(name,_push.Get(name),r.Arg,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),StartedAtMs);
      var snap=_push.Snapshot();
      if(string.IsNullOrEmpty(name)||!snap.TryGetValue(name,out var item))return(false,"");
      var data=item.Data;
      // Any op other than empty or "on" is a comparison, and the detail is the pushed data as
      // text.
      if(!string.IsNullOrEmpty(r.Op)&&r.Op!="on")
       {
        if(!Compare(data,r.Op,r.Arg))return(false,"");
        return(true,Text(data));
       }
      // A pushed object with a "value" property is judged by that property; anything else is
      // judged as a whole.
      var val=data.ValueKind==JsonValueKind.Object&&data.TryGetProperty("value",out var vv)?vv:data;
      bool truthy=val.ValueKind switch
       {
        JsonValueKind.True=>true,
        JsonValueKind.Number=>val.GetDouble()!=0,
        JsonValueKind.String=>val.GetString() is {Length:>0}text&&text.ToLowerInvariant() is not"0"and not"false"and not"off"and not"no",
        JsonValueKind.Object or JsonValueKind.Array=>true,
        _=>false};
      // The detail is the full pushed data, not just the "value" part.
      return!truthy?(false,""):(true,data.ValueKind==JsonValueKind.String?data.GetString()!:data.ToString());
     default:
      return(false,"");
    }
  }

 /// <summary>
 /// Strings are returned without JSON quotes; other kinds come back as raw JSON text.
 /// </summary>
 static string Text(JsonElement d)=>d.ValueKind==JsonValueKind.String?d.GetString()!:d.ToString();

 //Stamped once at construction: a key without a push since then only goes
 //stale after the full interval has passed since the start.
 internal long StartedAtMs{get;set;}

 /// <summary>
 /// Arg must parse as a positive finite number of seconds; otherwise the rule never matches.
 /// </summary>
 internal static (bool Matched,string Detail) Stale(string key,PushItem? item,string? arg,long nowMs,long startedAtMs)
  {
   if(!PushStore.ValidKey(key))return(false,"");
   if(!double.TryParse(arg,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var secs)||!double.IsFinite(secs)||secs<=0)return(false,"");
   // Age is counted from the later of the last push and the engine start. For example, with 60 s
   // and no push, a key goes stale 60 s after start.
   var last=Math.Max(item?.At??0,startedAtMs);
   if(nowMs-last<secs*1000)return(false,"");
   // The reported age uses the push time itself, even if the start stamp gated the check.
   return(true,item is null?key+": no value":key+": no update for "+Age(nowMs-item.At));
  }

 /// <summary>
 /// Picks a unit by size: 90000 ms gives "90 s", 300000 gives "5 min", 10800000 gives "3 h", and
 /// from 48 h it counts days.
 /// </summary>
 static string Age(long ms)=>ms<120000?$"{Math.Max(0,ms/1000)} s":ms<7200000?$"{ms/60000} min":ms<172800000?$"{ms/3600000} h":$"{ms/86400000} days";

 /// <summary>
 /// Works numerically when both sides parse as invariant-culture numbers, so "12" &gt; "10" holds.
 /// Otherwise only = and != apply, as case-insensitive string equality ("on" = "ON"); the ordering
 /// operators then return false.
 /// </summary>
 public static bool Compare(JsonElement d,string op,string? arg)
  {
   var val=d.ValueKind==JsonValueKind.Object&&d.TryGetProperty("value",out var v)?v:d;
   double? n=val.ValueKind==JsonValueKind.Number?val.GetDouble()
    :val.ValueKind==JsonValueKind.String&&double.TryParse(val.GetString(),System.Globalization.NumberStyles.Float,
     System.Globalization.CultureInfo.InvariantCulture,out var p)?p:null;
   double? a=double.TryParse(arg,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var q)?q:null;
   var str=val.ValueKind==JsonValueKind.String?val.GetString()??"":val.ToString();
   return op switch
    {
     ">"=>n is not null&&a is not null&&n>a,
     ">="=>n is not null&&a is not null&&n>=a,
     "<"=>n is not null&&a is not null&&n<a,
     "<="=>n is not null&&a is not null&&n<=a,
     "="=>n is not null&&a is not null?n==a:string.Equals(str,arg??"",StringComparison.OrdinalIgnoreCase),
     "!="=>n is not null&&a is not null?n!=a:!string.Equals(str,arg??"",StringComparison.OrdinalIgnoreCase),
     _=>false};
  }

 /// "HH:mm-HH:mm", wrapping midnight when end < start. 24:00 and 24:00:00
 /// are the same instant and may terminate a window. A start alone is a
 /// one-minute window; bad endpoints are never in range.
 public static bool InWindow(string window,TimeSpan now)
  {
   // More than one '-' or an unreadable start means no match.
   var p=window.Split('-',StringSplitOptions.TrimEntries);
   if(p.Length>2||!Clock(p[0],out var from))return false;
   var to=from+TimeSpan.FromMinutes(1);
   if(p.Length==2&&!Clock(p[1],out to))return false;
   // When from > to, the window wraps midnight: "22:00-06:00" matches 23:30 and 05:00 but not
   // 07:00. Equal ends give an empty window.
   return from<=to?now>=from&&now<to:now>=from||now<to;
  }

 static bool Clock(string text,out TimeSpan time)
  {
   if(text=="24:00"||text=="24:00:00"){time=TimeSpan.FromDays(1);return true;}
   // Results outside 0..24 h are rejected, so only the literal 24:00 forms may reach a full day.
   return TimeSpan.TryParse(text,out time)&&time>=TimeSpan.Zero&&time<TimeSpan.FromDays(1);
  }

 HashSet<string> Processes()
  {
   // The process list is reused for 3 s, so many process rules in one pass share a single scan.
   if(_procs is not null&&Environment.TickCount64-_procsAt<3000)return _procs;
   var set=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(var p in Process.GetProcesses())using(p)
    {try{set.Add(p.ProcessName);}catch{/*exited meanwhile*/}}
   _procsAt=Environment.TickCount64;
   return _procs=set;
  }

 double IdleSeconds()
  {
   // Idle time is refreshed at most every 5 s.
   if(Environment.TickCount64-_idleAt<5000)return _idle;
   _idleAt=Environment.TickCount64;
   return _idle=Idle.Seconds();
  }

 internal const long PhoneReportFreshMs=180000;
 internal Func<string?>? FrontProbe;
 string? _front;long _frontAt;
 KWinFrontWindow? _kwin;long _kwinLookedAt;

 string? FrontApp()
  {
   // When set, FrontProbe replaces the OS lookup and its cache entirely.
   if(FrontProbe is not null)return FrontProbe();
   // The front app is cached for 1.5 s. _frontAt at 0 marks that nothing has been read yet.
   if(_frontAt!=0&&Environment.TickCount64-_frontAt<1500)return _front;
   _front=FrontAppOs();_frontAt=Environment.TickCount64;return _front;
  }

 KWinFrontWindow? KWin()
  {
   // While no KWin helper exists, creation is retried at most every 30 s; once created, it is kept
   // until Dispose.
   if(_kwin is null&&Environment.TickCount64-_kwinLookedAt>=30000)
    {_kwinLookedAt=Environment.TickCount64;_kwin=KWinFrontWindow.TryCreate();}
   return _kwin;
  }

 string? FrontAppOs()
  {
   // On macOS, the frontmost process name is asked from System Events through osascript.
   if(OperatingSystem.IsMacOS())
    {
     var out_=Sh.Run("osascript",new[]{"-e","tell application \"System Events\" to get name of first process whose frontmost is true"})?.Trim();
     return string.IsNullOrEmpty(out_)?null:out_;
    }
   // Without WAYLAND_DISPLAY, X11 is assumed and xdotool gives the active window's class name;
   // empty output becomes null.
   if(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")==null)return Sh.Run("xdotool",new[]{"getactivewindow","getwindowclassname"}
    )?.Trim() is {Length:>0}out_?out_:null;
   //Wayland: ask KWin for the active window.
   var name=KWin()?.Current();
   return string.IsNullOrEmpty(name)?null:name;
  }

 /// <summary>
 /// Releases the KWin helper, if one was created, before the base disposal.
 /// </summary>
 public override void Dispose(){_kwin?.Dispose();base.Dispose();}

 sealed class RuleState
  {
   /// <summary>
   /// Holds the rule settings as they were when this state was created; reconciling compares
   /// against them, and release undoes with them.
   /// </summary>
   public RuleState(RuleConfig rule){Rule=rule;Subjects=new HashSet<string>();}
   public RuleConfig Rule{get;}
   public bool Active;public long TrueSince,FalseSince;
   public readonly HashSet<string> Subjects;//events already fired for, this occurrence
  }
}
