/*
 * Runs the phone-facing control deck of the desktop agent. Two mapped endpoints serve Snapshot and
 * Levels, Act and Listen carry out phone requests, and a background loop runs about every 250 ms:
 * it retries failed panic mutes, sweeps push-to-talk leases, reconciles radios, advances sleep
 * timers and applies ducking. Nearly every change goes through the IDeckNative backend and clears
 * the short audio cache through Invalidate, so the next read shows it. Shared state is split over
 * several locks: _state for cached audio, duck, sleep, fade, monitor and plan data; _pttGate for
 * microphone bookkeeping; _radioGate and _radioState for radio playback; and semaphores for
 * profiles, power plans, media focus and listeners. On shutdown or Dispose, leases and ducked or
 * faded volumes are restored, tasks are stopped, and the mixer library and backend are released.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace ZenreNo.Agent;

public sealed partial class ControlDeck:BackgroundService
{
 internal const string ListenWidgetType="pc-listen";
 private readonly ConfigStore _config;
 private readonly ILogger<ControlDeck> _log;
 private readonly IDeckNative _native;
 private readonly Func<long> _now;
 private readonly SpotifyControl _spotify;
 private readonly PlexControl _plex;
 private readonly ControlTasks _tasks;
 /// <summary>
 /// Push-to-talk leases; they read and write mute state through the backend, and each write clears
 /// the audio cache.
 /// </summary>
 private readonly MicrophoneLeases _ptt;
 /// <summary>
 /// Guards the push-to-talk leases together with _panicPending, _micsToReopen and _micsRecorded, so
 /// a panic mute and a lease change never interleave.
 /// </summary>
 private readonly Lock _pttGate=new();
 /// <summary>
 /// Input devices whose panic mute failed; RetryPanicMutes keeps trying them, and a push-to-talk
 /// begin on one of them is refused.
 /// </summary>
 private readonly HashSet<string> _panicPending=[];
    // Every input device a panic mute silenced while it was open, so the unmute can find it
 private readonly HashSet<string> _micsToReopen=[];
 /// <summary>
 /// Arm-then-consume confirmations for the power commands, timed on the tick clock.
 /// </summary>
 private readonly PowerConfirmations _power=new(()=>Environment.TickCount64);
 private readonly SemaphoreSlim _profileGate=new(1,1);
 /// <summary>
 /// At most two listen streams run at once; a third request gets 429.
 /// </summary>
 private readonly SemaphoreSlim _listeners=new(2,2);
 /// <summary>
 /// Guards the audio cache, the duck and sleep tables, the fades, monitors, plans and phone-set
 /// brightness levels.
 /// </summary>
 private readonly Lock _state=new();
 /// <summary>
 /// Ducked session id mapped to its volume before ducking and the volume ducking set, so restoring
 /// can tell whether the user changed it since.
 /// </summary>
 private readonly Dictionary<string,(int Original,int Target)> _duck=[];
 /// <summary>
 /// Sleep-timer deadline per media player id, in milliseconds on the _now clock.
 /// </summary>
 private readonly Dictionary<string,long> _sleep=[];
 /// <summary>
 /// Serializes radio starts, stops, reconciliation and end callbacks, so a stop callback cannot
 /// undo a start that has just completed.
 /// </summary>
 private readonly Lock _radioGate=new();
 /// <summary>
 /// Short lock over _activeRadios and the last-radio fields; it is taken on its own or inside
 /// _radioGate.
 /// </summary>
 private readonly Lock _radioState=new();
 /// <summary>
 /// Lets only one media action run at a time when it may start or stop a radio.
 /// </summary>
 private readonly SemaphoreSlim _focusGate=new(1,1);
 private readonly HashSet<string> _activeRadios=[];
 /// <summary>
 /// Counts mute recordings; MicsToUnmute compares it to tell whether a newer mute ran while it was
 /// checking devices outside the lock.
 /// </summary>
 private int _micsRecorded;

 private DeckAudio? _audio;
 private long _audioAt;
 /// <summary>
 /// Levels() serves the same reading for this many milliseconds, so several meters polling together
 /// share one backend read.
 /// </summary>
 internal const int LevelsCacheMs=100;
 private readonly Lock _levelsGate=new();
 /// <summary>
 /// Last levels reading and the _now time it was taken; null until the first read.
 /// </summary>
 private (long At,MeterLevels Levels)? _levels;
 /// <summary>
 /// How often a listen stream checks that it is still permitted and still on the same output.
 /// </summary>
 internal int ListenCheckMs{get;init;}=1000;
 /// <summary>
 /// Upper bound on pausing other media after a radio has started.
 /// </summary>
 internal TimeSpan MediaPauseTimeout{get;set;}=TimeSpan.FromSeconds(5);
 /// <summary>
 /// Duck level as a percentage of each session's current volume; null turns ducking off.
 /// </summary>
 private int? _duckPercent;
 private IReadOnlyList<DeckMonitor> _monitors=[];
 /// <summary>
 /// Brightness the phone set per monitor since the last rediscovery, laid over the values discovery
 /// reports.
 /// </summary>
 private readonly Dictionary<string,int> _brightnessSet=new(StringComparer.Ordinal);
 private readonly Lock _mixerGate=new();
 private readonly object _brightnessGate=new();
 /// <summary>
 /// Power plans and MIDI ports from the last hardware discovery.
 /// </summary>
 private IReadOnlyList<DeckItem> _plans=[],_midi=[];
 /// <summary>
 /// Last outcome text per action, written by workflows and routing and shown as that action's state
 /// by Describe.
 /// </summary>
 private readonly ConcurrentDictionary<string,string> _actionResults=new(StringComparer.Ordinal);
 private readonly SemaphoreSlim _planGate=new(1,1);
 private readonly RadioLogoCache _logos;
 /// <summary>
 /// Radio reported as current or paused by EffectiveMedia.
 /// </summary>
 private string? _lastRadioId;
 /// <summary>
 /// _now time the current radio began playing, or 0 while it is not running.
 /// </summary>
 private long _radioStartedAt=0;
 /// <summary>
 /// Elapsed time frozen when the last radio stopped, shown while it is paused.
 /// </summary>
 private long _radioElapsedMs=0;
 private Task? _hardwareJob;
 /// <summary>
 /// Tick time of the last hardware discovery, and a counter raised by each power-plan switch so a
 /// slower discovery cannot overwrite the newer plan list.
 /// </summary>
 private long _hardwareAt,_plansGeneration;
 /// <summary>
 /// Whether the last discovery read brightness.
 /// </summary>
 private bool _hardwareBrightness;
 /// <summary>
 /// Sleep fades per player: session id mapped to its volume before fading (or -1 once the user
 /// changed it) and the last level the fade set.
 /// </summary>
 private readonly Dictionary<string,Dictionary<string,(int Original,int Target)>> _fades=[];
 private readonly PushStore _push;
 private readonly AudioControl _master;
 private readonly IVirtualCamera _camera;
 /// <summary>
 /// Handle and path of the loaded mixer library; the handle is zero when none is loaded.
 /// </summary>
 private nint _mixerLibrary;
 private string? _mixerPath;
 /// <summary>
 /// Mixer exports resolved by ConnectMixer; null while the library is unloaded.
 /// </summary>
 private VmLogin? _vmLogout,_vmDirty;
 private VmGet? _vmGet;
 private VmSet? _vmSet;

 /// <summary>
 /// Builds the backend from the given audio control and media monitor; the audio control is also
 /// passed on as master volume and the monitor as the virtual camera.
 /// </summary>
 public ControlDeck(ConfigStore config,AudioControl audio,MediaMonitor media,ILogger<ControlDeck> log,SpotifyControl spotify,PlexControl plex,PushStore push,ObsMonitor obs):this(config,CreateNative(audio,media,log),log,null,push,audio,spotify,null,plex,obs)
 {}
 private static IDeckNative CreateNative(AudioControl audio,MediaMonitor media,ILogger log)
  =>new PortableDeckNative(audio,media,null,PulseDeckAudio.TryCreate(),KdeBrightness.TryCreate(),null);
 /// <summary>
 /// When given, now replaces the Unix-millisecond clock used for sleep timers, the level cache and
 /// radio times; the audio cache and hardware discovery use Environment.TickCount64 instead.
 /// </summary>
 internal ControlDeck(ConfigStore config,IDeckNative native,ILogger<ControlDeck> log,Func<long>? now=null,PushStore? push=null,AudioControl? master=null,SpotifyControl? spotify=null,RadioLogoCache? logos=null,PlexControl? plex=null,IVirtualCamera? camera=null)
 {
  _config=config;_log=log;_push=push;_master=master;_spotify=spotify;_plex=plex;_camera=camera;_now=now??(()=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
  _tasks=new ControlTasks(config,log);
  _native=native;_logos=logos??new RadioLogoCache(null,null);
  // Radio end notifications from the backend update the radio state; the handler is detached on
  // shutdown and in Dispose.
  _native.SoundStopped+=OnNativeSoundStopped;
  // Lease writes clear the audio cache and turn any backend exception into a failed write.
  _ptt=new MicrophoneLeases(id=>_native.MicrophoneMuted(id),(id,muted)=>{try{var ok=_native.Device(id,null,muted);Invalidate();return ok;}catch{return false;}},()=>Environment.TickCount64);
 }
 /// <summary>
 /// Caches the backend audio reading for 400 ms; the read happens under the lock, so concurrent
 /// callers share one reading, and Invalidate drops it.
 /// </summary>
 private DeckAudio Audio(){using(_state.EnterScope()){if(_audio!=null&&Environment.TickCount64-_audioAt<400)return _audio;_audioAt=Environment.TickCount64;return _audio=_native.Audio();}}
 internal static bool MetersShown(AgentConfig config)=>config.Widgets(true).Any(w=>MeterWidgets.Contains(w.Type));
 internal static bool BrightnessShown(AgentConfig config)=>config.Widgets(true).Any(w=>w.Type=="brightness");
 /// <summary>
 /// Meter levels may run only when the setting is on and a meter widget is on a panel.
 /// </summary>
 private bool LevelsAllowed(){var config=_config.Get();return config.Controls.LinuxLevels&&MetersShown(config);}
 private DeckAudio AudioForPhone(bool wantLevels=false)
 {
  // A caller wanting levels starts them; otherwise they are dropped only when no longer allowed,
  // so allowed metering keeps running between requests.
  if(wantLevels)_native.WantLevels();else if(!LevelsAllowed())_native.DropLevels();
  return ByApplication(Audio());
 }
    // Sessions are grouped per application; the one on the default output stands for the group,
    // carrying the loudest peak of its sessions.
 private static DeckAudio ByApplication(DeckAudio audio)
 {
  // Unavailable or empty audio passes through unchanged.
  if(!audio.Available||audio.Sessions.Count==0)return audio;
  // Device set as default for output role 1, used to pick each group's representative session.
  var defaultOutput=audio.Defaults?.GetValueOrDefault("output:1");
  // Inactive sessions are dropped except those with Pid 0.
  var sessions=audio.Sessions.Where(s=>s.Active||s.Pid==0).GroupBy(ApplicationKey,StringComparer.Ordinal).Select(group=>
  {
   // Example: a player with one session on a headset and one on the default speakers is shown by
   // the speakers session, with its volume and mute but the higher of the two peaks.
   var chosen=group.FirstOrDefault(s=>s.DeviceId==defaultOutput)??group.First();
   return chosen with{Id="application:"+group.Key,Peak=group.Max(s=>s.Peak)};
  }).ToArray();
  return audio with{Sessions=sessions};
 }
 private static string ApplicationKey(DeckSession session)
 {
  var name=session.Name.Trim();
  // Example: sessions named " Music " and "music" both get key "music"; a session named
  // "Application" with no process name gets "session:" plus its own id.
  return name.Length>0&&(!name.Equals("Application",StringComparison.OrdinalIgnoreCase)||!string.IsNullOrWhiteSpace(session.ProcessName))
   ?name.ToLowerInvariant():"session:"+session.Id; // Unnamed sessions stay apart instead of merging into one
 }
 /// <summary>
 /// Accepts an application key, the raw session name or the process name, case-insensitively, so
 /// ids saved by profiles and sent by phones match in any of these forms.
 /// </summary>
 private static bool MatchesApplication(DeckSession session,string value)
  =>ApplicationKey(session).Equals(value,StringComparison.OrdinalIgnoreCase)||session.Name.Equals(value,StringComparison.OrdinalIgnoreCase)
   ||session.ProcessName?.Equals(value,StringComparison.OrdinalIgnoreCase)==true;
 private void Invalidate(){using(_state.EnterScope())_audio=null;}
 /// <summary>
 /// The cache is dropped even when the mute throws.
 /// </summary>
 private bool TryMute(string id){try{return _native.Device(id,null,true);}catch(Exception ex){_log.LogDebug(ex,"Muting {Id} failed",id);return false;}finally{Invalidate();}}
    // Retried from the 250 ms loop and before each push-to-talk request.
 private void RetryPanicMutes(){foreach(var id in _panicPending.ToArray())if(TryMute(id))_panicPending.Remove(id);}

 /// <summary>
 /// The query value 1 or true asks the snapshot to start level metering.
 /// </summary>
 internal static void MapState(IEndpointRouteBuilder app)=>app.MapGet("/api/controls/state",async(string? levels,ControlDeck deck,CancellationToken ct)=>Results.Json(await deck.Snapshot(ct,WantsLevels(levels)))
  );
 internal static void MapLevels(IEndpointRouteBuilder app)=>app.MapGet("/api/controls/levels",(ControlDeck deck)=>Results.Json(deck.Levels()));
 /// <summary>
 /// Everything the phone's controls show: the audio, media players, configured controls,
 /// shortcuts, profiles, screens, power plans, MIDI ports, and the duck, sleep and reopen states.
 /// </summary>
 public sealed record DeckState(DeckAudio Audio,IReadOnlyList<DeckMedia> Media,IReadOnlyList<DeckItem> Actions,IReadOnlyList<DeckItem> Shortcuts,IReadOnlyList<DeckItem> Profiles,IReadOnlyList<DeckMonitor> Monitors,IReadOnlyList<DeckItem> PowerPlans,IReadOnlyList<DeckItem> Midi,int? Duck,IReadOnlyDictionary<string,long> Sleep,int MicsToReopen,bool Power,bool Listening);
 /// <summary>
 /// Gathers the phone's view: it may start hardware discovery in the background, reads audio and
 /// media, then copies the shared tables under _state.
 /// </summary>
 public async Task<DeckState> Snapshot(CancellationToken ct,bool wantLevels=false)
 {
  RefreshHardware();
  var config=_config.Get();
  // Levels are started only where the setting and a meter widget allow them.
  var audio=AudioForPhone(wantLevels&&LevelsAllowed());
  IReadOnlyList<DeckMedia> media;
  // A failed media read gives an empty list; only the caller's own cancellation ends the snapshot.
  try{media=await _native.Media(ct);}
  catch(OperationCanceledException)when(ct.IsCancellationRequested){throw;}
  catch(Exception ex){_log.LogDebug(ex,"Control Deck media read failed");media=[];}
  int? duck;Dictionary<string,long> sleep;IReadOnlyList<DeckMonitor> monitors;IReadOnlyList<DeckItem> plans;
  // Copies are taken under the lock; sleep deadlines become remaining milliseconds, floored at 0
  // once passed.
  using(_state.EnterScope()){duck=_duckPercent;sleep=_sleep.ToDictionary(p=>p.Key,p=>Math.Max(0L,p.Value-_now()));monitors=_monitors;plans=_plans;}
  // Only enabled actions are described, and the count of microphones to reopen is checked against
  // the devices present now.
  return new(audio,media,config.Controls.Actions.Where(a=>a.Enabled).Select(Describe).ToArray(),config.Shortcuts.Select(DescribeShortcut).ToArray(),
   config.Controls.Profiles.Select(p=>new DeckItem(p.Id,p.Label,"profile",null,true,null)).ToArray(),monitors,plans,_midi,duck,sleep,MicsToUnmute(),config.Controls.AllowPower,ListeningAllowed(config));
 }
 public sealed record MeterLevel(string Id,double Peak);
 public sealed record MeterLevels(IReadOnlyList<MeterLevel> Devices,IReadOnlyList<MeterLevel> Sessions);
 /// <summary>
 /// Reads per-device and per-application peaks through a short cache shared by all callers.
 /// </summary>
 public MeterLevels Levels()
 {
  using(_levelsGate.EnterScope())
  {
   var now=_now();
   // A cached reading younger than 100 ms is returned; a negative age, from a clock going back,
   // forces a fresh read.
   if(_levels is (var at,var cached)&&now-at>=0&&now-at<LevelsCacheMs)return cached;
   MeterLevels levels;
   try{
    var audio=_native.Levels();
    // Device peaks and grouped session peaks are rounded to four places, e.g. 0.123456 becomes
    // 0.1235.
    levels=audio==null||!audio.Available?new MeterLevels([],[]):new MeterLevels([..audio.Devices.Select(d=>new MeterLevel(d.Id,Math.Round(d.Peak,4)))],[..ByApplication(audio).Sessions.Select(x=>new MeterLevel(x.Id,Math.Round(x.Peak,4)))]);
   }catch(Exception ex){_log.LogDebug(ex,"Control Deck levels failed");levels=new MeterLevels([],[]);}
   // Failures are cached as empty levels too, so a failing backend is asked at most once per 100
   // ms.
   _levels=(_now(),levels);
   return levels;
  }
 }
 internal static bool WantsLevels(string? levels)=>levels=="1"||string.Equals(levels,"true",StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Starts at most one background discovery of monitors, power plans and MIDI ports; the snapshot
 /// uses whatever the last run stored.
 /// </summary>
 private void RefreshHardware()
 {
  bool brightness;long plansGeneration;
  using(_state.EnterScope())
  {
   brightness=BrightnessShown(_config.Get());
   // Skips while a discovery runs, and within 30 s of the last one unless brightness is needed now
   // and the last run skipped it.
   if(_hardwareJob?.IsCompleted==false||Environment.TickCount64-_hardwareAt<30000&&(_hardwareBrightness||!brightness))
    return;
   // Phone-set brightness is forgotten once a new discovery starts; the plan counter is captured
   // so a plan switch made meanwhile wins.
   _hardwareAt=Environment.TickCount64;_hardwareBrightness=brightness;_brightnessSet.Clear();plansGeneration=_plansGeneration;
   _hardwareJob=Task.Run(()=>
   {
    try
    {
     // Brightness is read only if a brightness widget is still shown when the job runs.
     var monitors=_native.Monitors(brightness&&BrightnessShown(_config.Get()));
     using(_state.EnterScope())_monitors=WithBrightnessSet(monitors);
     var plans=_native.PowerPlans();
     // A plan switch since the job began leaves the newer, switch-updated list in place.
     using(_state.EnterScope())if(_plansGeneration==plansGeneration)_plans=plans;
     _midi=_native.MidiPorts();
    }
    catch(Exception ex){_log.LogDebug(ex,"Control hardware discovery failed");}
   });
  }
 }
    // Rediscovery does not overwrite a level the phone has just set.
 private IReadOnlyList<DeckMonitor> WithBrightnessSet(IReadOnlyList<DeckMonitor> monitors)
  =>_brightnessSet.Count==0?monitors:monitors.Select(m=>_brightnessSet.TryGetValue(m.Id,out var level)?m with{Brightness=level}:m).ToArray();
 // Captures the current default devices and levels as a new profile.
 public DeckProfile CaptureProfile()
 {
  var audio=_native.Audio();
  if(!audio.Available)throw new InvalidOperationException("Audio is unavailable");
  // The id is "profile-" plus 12 hex characters of a new GUID; only controllable devices are
  // saved, and each application group stores its first session's volume and mute.
  return new(){Id="profile-"+Guid.NewGuid().ToString("N")[..12],Label="Audio profile",Defaults=audio.Defaults?.ToDictionary(p=>p.Key,p=>p.Value)??new Dictionary<string,string>(),Levels=audio.Devices.Where(d=>d.CanControl).Select(d=>new DeckLevel("device",d.Id,d.Volume,d.Muted)).Concat(audio.Sessions.GroupBy(ApplicationKey,StringComparer.Ordinal).Select(g=>new DeckLevel("application",g.Key,g.First().Volume,g.First().Muted))).ToList()};
 }
 public string TaskOutput(string id)=>_tasks.Output(id);
 /// <summary>
 /// Validates and dispatches one phone request by kind; most cases share the final cache clear and
 /// the generic result, and any non-cancellation exception becomes a failed result.
 /// </summary>
 public async Task<DeckResult> Act(string kind,string id,string op,int? value,bool? muted,string? lease,CancellationToken ct)
 {
  id??="";op??="";
  // An oversized id, op or lease is rejected before any lookup.
  if(id.Length>2048||op.Length>64||lease?.Length>64)return new(false,"Invalid control request");
  try{
   bool done;
   switch(kind)
  {
   case "action":return await Action(id,op,value,ct);
   case "device":
    if(value==null&&muted==null)return new(false,"Choose a volume or mute state");
    // The device must be present and controllable, and a volume must be 0 to 100.
    if(!Audio().Devices.Any(d=>d.Id==id&&d.CanControl)||value is not null and(<0or>100))return new(false,"Audio device is unavailable");
    // Mute changes take the push-to-talk lock so they do not race lease or panic bookkeeping.
    if(muted!=null)using(_pttGate.EnterScope())
    {
     // op left or right targets channel 0 or 1; any other op changes the whole device.
     done=_native.Device(id,value,muted,op=="left"?0:op=="right"?1:null);
     // An explicit mute choice from the phone ends any pending panic retry and reopen record for
     // this device.
     if(done){_panicPending.Remove(id);_micsToReopen.Remove(id);}
     break;
    }
    done=_native.Device(id,value,muted,op=="left"?0:op=="right"?1:null);
    break;
    case"session":
    if(value==null&&muted==null)return new(false,"Choose a volume or mute state");
    if(value is not null and(<0or>100))return new(false,"Choose a valid volume");
    if(id.StartsWith("application:",StringComparison.Ordinal))
    {
     var applicationName=id["application:".Length..];
     var sessions=Audio().Sessions.Where(s=>MatchesApplication(s,applicationName)).ToArray();
     if(sessions.Length==0)return new(false,"Application audio session ended");
     done=true;
     // The non-short-circuit & applies the change to every matching session even after one fails.
     foreach(var session in sessions)done=_native.Session(session.Id,value,muted)&done;
     break;
    }
    // Phones poll a few seconds behind; applying a volume to a session that has since ended is not an outcome.
    if(!Audio().Sessions.Any(s=>s.Id==id))return new(false,"Application audio session ended");
    done=_native.Session(id,value,muted);
    break;
   case "default":
    if(op is not(""or"all"or"media"or"communications"or"console"))return new(false,"Unknown audio role");
    // Empty or all pass a null role; media, communications and console map to 1, 2 and 0.
    done=_native.DefaultDevice(id,op switch{"media"=>1,"communications"=>2,"console"=>0,_=>null});
    break;
   case "media":
    if(op is "next" or "prev" or "playpause")
     done=await RunWithMediaFocusAsync(async token=>
     {
      var (ok,playing)=await _native.MediaActionWithState(id,op,value??0,token);
      // Radios stop after a skip, or after play/pause when the backend reports the player is not
      // playing.
      if(ok&&(op is "next" or "prev"||op=="playpause"&&!playing))StopAllRadios();
      return ok;
     },ct);
    else done=await _native.MediaAction(id,op,value??0,ct);
    break;
   case "ptt":
    using(_pttGate.EnterScope())
    {
     RetryPanicMutes();
     if(op=="begin")
     {
      // A microphone still waiting for its panic mute gets no lease.
      var granted=_panicPending.Contains(id)?null:_ptt.Begin(id);
      return new(granted!=null,granted==null?"Microphone is unavailable":null,granted);
     }
     // renew and end need the lease returned by begin; any other op fails.
     done=lease!=null&&(op=="renew"?_ptt.Renew(lease):op=="end"&&_ptt.End(lease));
    }
    break;
   case "profile":return await Profile(id,ct);
   // Any op but off turns ducking on, 25 percent by default, clamped to 0..100.
   case "duck":using(_state.EnterScope())_duckPercent=op=="off"?null:Math.Clamp(value??25,0,100);
    done=true;break;
   case "sleep":
    // A time of 0 cancels the timer.
    var settingTimer=value is >0;
    if(settingTimer&&(await _native.Media(ct)).All(p=>p.Id!=id))return new(false,"Select an active media player");
    // Any running fade for this player is undone first. A value of 45 sets the deadline to now
    // plus 2,700,000 ms; values above 360 minutes are capped.
    using(_state.EnterScope()){RestoreFade(id);if(value is not >0)_sleep.Remove(id);else _sleep[id]=_now()+Math.Clamp(value.Value,1,360)*60000L;}
    done=true;break;
    case "panic":
     // Panic reads fresh audio, bypassing the 400 ms cache.
     var audio=_native.Audio();var devices=audio.Devices.Where(d=>d.CanControl).ToArray();
     if(!audio.Available||devices.Length==0)return new(false,"Audio is unavailable");
     using(_pttGate.EnterScope())
     {
      // Everything a push-to-talk button had open goes back to rest first.
      var atRest=_ptt.AbandonAll();var mutes=MicMutes();
      // Marks a new recording for MicsToUnmute.
      _micsRecorded++;
      done=true;
      foreach(var device in devices)
      {
       // Only inputs open at rest are recorded for reopening, so a mic that was already muted
       // stays muted after the unmute.
       if(device.Direction=="input"&&OpenAtRest(device.Id,atRest,mutes))_micsToReopen.Add(device.Id);
       var silenced=TryMute(device.Id);
       // Only inputs are queued for retries; a failed output mute just makes the result false.
       if(silenced)_panicPending.Remove(device.Id);else if(device.Direction=="input")_panicPending.Add(device.Id);
       done&=silenced;
      }
     }
     break;
    case "mics-camera-off":return await MicsCameraOff(ct);
    case "mics-on":return MicsOn();
   case "sound-stop":if(string.IsNullOrEmpty(id)){StopAllRadios();_native.StopSound(null);}else StopRadio(id,true);done=true;break;
   case "brightness":
    // The write and the recorded level are kept together under one lock.
    lock(_brightnessGate)
    {
     // Out-of-range or missing values fail without a write.
     done=value is>=0and<=100&&_native.Brightness(id,value.Value);
     if(done)using(_state.EnterScope()){_brightnessSet[id]=value.Value;_monitors=WithBrightnessSet(_monitors);}
    }
    break;
   case "desktop":
    // Only -1 or 1 is passed on as the desktop step.
    done=(value is -1 or 1)&&await _native.PlatformAction(kind,"",null,value.Value,ct);
    break;
   case "power-plan":
    var plans=_native.PowerPlans();
    // Unknown plan ids fail before the plan gate is taken.
    if(plans.All(p=>p.Id!=id)){done=false;break;}
    // Serializes plan switches so the cached list follows the last completed one.
    await _planGate.WaitAsync(ct);
    try{
     done=await _native.PlatformAction("power-plan",id,null,0,ct);
     // The cached plan list shows the new active plan at once instead of waiting for rediscovery
     if(done)using(_state.EnterScope()){_plansGeneration++;_plans=plans.Select(p=>p with{State=p.Id==id?"Active":"Available"}).ToArray();}
    }finally{_planGate.Release();}
    break;
    case "power-arm":
    // Arming needs power controls enabled and a known command; the returned token must come back
    // with the power request.
    if(!_config.Get().Controls.AllowPower||id is not("sleep"or"restart"or"shutdown"))return new(false,"Enable power controls in desktop settings");
    return new(true,null,_power.Arm(id));
    case "power":
    // Power runs only with a token armed for the same command and consumed here.
    if(!_config.Get().Controls.AllowPower||lease==null||!_power.Consume(lease,id))return new(false,"Hold the power button to confirm");
    done=await _native.PlatformAction("power",id,null,0,ct);
    break;
    case "lock":case "monitor-off":
    // Runs the built-in command named by the kind; a null error counts as done.
    done=Shortcuts.Execute(new Shortcut{Cmd="builtin:"+kind,Label=kind},_log,_config.Get(),0,null,null,null)==null;
    break;
   default:return new(false,"Unknown control action");
  }
   // Every case that reaches here clears the cache so the next snapshot shows the change.
   Invalidate();
   return new(done,done?null:"This control is unavailable on the selected device");
  }catch(OperationCanceledException)when(ct.IsCancellationRequested){throw;}catch(Exception ex){_log.LogDebug(ex,"Control {Kind} failed",kind);return new(false,"Control failed; check the computer's integration settings");}
 }
    // The microphones are muted first, then the OBS virtual camera is stopped.
 private async Task<DeckResult> MicsCameraOff(CancellationToken ct)
 {
  var audio=_native.Audio();
  // Only controllable inputs are muted here, while panic mutes outputs too.
  var mics=audio.Available?audio.Devices.Where(d=>d.CanControl&&d.Direction=="input").ToArray():[];
  string micState;
  if(mics.Length==0)micState="unavailable";else
  {
   bool ok;
   using(_pttGate.EnterScope())
   {
    // Push-to-talk is released before the mute state is read, so a held button does not count as open.
    var atRest=_ptt.AbandonAll();var mutes=MicMutes();
    _micsRecorded++;
    ok=true;
    foreach(var m in mics)
    {
     // A mic that was open is reopened by the next unmute.
     if(OpenAtRest(m.Id,atRest,mutes))_micsToReopen.Add(m.Id);
     var muted=TryMute(m.Id);
     // A failed mute is queued for retries by the polling loop, which gives the pending state.
     if(muted)_panicPending.Remove(m.Id);else _panicPending.Add(m.Id);
     ok&=muted;
    }
   }
   micState=ok?"muted":"pending";
  }
  VirtualCameraStop camera;
  try{camera=_camera==null?VirtualCameraStop.NotConnected
   : await _camera.StopVirtualCamAsync(ct);}
  catch(OperationCanceledException)when(ct.IsCancellationRequested){throw;}
  catch(Exception ex){_log.LogDebug(ex,"Stopping the OBS virtual camera failed");camera=VirtualCameraStop.Failed;}
  var cameraState=camera switch{VirtualCameraStop.Stopped=>"stopped",
   VirtualCameraStop.AlreadyOff=>"off",
   VirtualCameraStop.NotConnected=>"not-connected",
   _=>"failed"};
  // Success needs every microphone muted and the camera stopped or already off; an unconnected
  // camera counts as not off.
  var allOff=micState=="muted"&&(camera==VirtualCameraStop.Stopped||camera==VirtualCameraStop.AlreadyOff);
  var micText=micState switch{"muted"=>"Microphones muted",
   "pending"=>"A microphone could not be muted; retrying",_=>"No microphone could be muted"};
  var camText=cameraState switch{"stopped"=>"OBS virtual camera stopped",
   "off"=>"OBS virtual camera was already off",
   "not-connected"=>"Camera not turned off: OBS is not connected",
   _=>"Camera not turned off: OBS did not stop the virtual camera"};
  _log.LogInformation("Mics off, camera off: {Mics}; {Camera}",micText,camText);
  // The mic and camera state strings let the phone show each part; message text is set only on
  // failure.
  return new(allOff,allOff?null:micText+" · "+camText,null,micState,cameraState);
 }
 /// <summary>
 /// Example: a mic held open by push-to-talk but muted at rest gives false; a mic with no lease
 /// entry that is unmuted now gives true.
 /// </summary>
 private static bool OpenAtRest(string id,IReadOnlyDictionary<string,bool> atRest,IReadOnlyDictionary<string,bool> mutes)
  =>atRest.TryGetValue(id,out var h)?!h:(mutes.TryGetValue(id,out var o)&&!o);
 private Dictionary<string,bool> MicMutes()
 {
  // Duplicate ids keep the first entry; on any failure the map is empty, so only push-to-talk
  // entries can mark a mic open.
  try{var a=_native.Audio();return a.Available?a.Devices.Where(d=>d.Direction=="input").DistinctBy(d=>d.Id).ToDictionary(d=>d.Id,d=>d.Muted):[];}
  catch(Exception ex){_log.LogDebug(ex,"Reading the microphones failed");return [];}
 }
 // Counts the microphones still to reopen; ones that disappeared are forgotten unless a newer
 // mute recorded them in the meantime.
 private int MicsToUnmute()
 {
  string[] ids;int count;
  // Reads the set and the generation together, then checks the devices outside the lock.
  using(_pttGate.EnterScope()){ids=_micsToReopen.ToArray();count=_micsRecorded;}
  if(ids.Length==0)return 0;
  var snapshot=Audio();if(!snapshot.Available)return 0;
  var present=snapshot.Devices.Where(d=>d.CanControl&&d.Direction=="input"&&ids.Contains(d.Id)).Select(d=>d.Id).ToHashSet();
  // Example: with {A,B} recorded and only A present, 1 is returned and B is forgotten, unless a
  // mute recorded since the read changed the set.
  if(present.Count<ids.Length)using(_pttGate.EnterScope()){if(count==_micsRecorded)_micsToReopen.RemoveWhere(id=>ids.Contains(id)&&!present.Contains(id));}
  return present.Count;
 }
 private DeckResult MicsOn()
 {
  using var _=_pttGate.EnterScope();
  var audio=_native.Audio();
  if(!audio.Available)return new(false,"Audio is unavailable",null,"failed");
  // Only recorded mics that are present and controllable are unmuted; the intersection then drops
  // the rest from the set.
  var mics=audio.Devices.Where(d=>d.CanControl&&d.Direction=="input"&&_micsToReopen.Contains(d.Id)).ToArray();
  _micsToReopen.IntersectWith(mics.Select(m=>m.Id));
  if(mics.Length==0)return new(false,"No microphone muted by ZenreNo to unmute",null,"none");
  var ok=true;
  foreach(var m in mics)
  {
   _panicPending.Remove(m.Id); // Otherwise the next 250 ms tick would mute it straight back
   bool done;
   try{done=_native.Device(m.Id,null,false);}
   catch(Exception ex){_log.LogDebug(ex,"Unmuting {Id} failed",m.Id);done=false;}
   // The lease tracker learns that the mic is open again.
   if(done){_micsToReopen.Remove(m.Id);_ptt.Reopened(m.Id);}
   ok&=done;
  }
  Invalidate();
  // Mics opened is those tried minus those still recorded after failures.
  _log.LogInformation("Unmute microphones: {Count} opened again{Failed}",mics.Length-_micsToReopen.Count,ok?"":", some failed");
  return new(ok,ok?null:"A microphone could not be unmuted",null,ok?"unmuted":"failed");
 }
 /// <summary>
 /// Applies a saved profile in three passes: validation of every target, then levels and default
 /// devices, then the profile's actions, with one profile at a time.
 /// </summary>
 private async Task<DeckResult> Profile(string id,CancellationToken ct)
 {
  var profile=_config.Get().Controls.Profiles.FirstOrDefault(p=>p.Id==id);
  if(profile==null)return new(false,"No such profile");
  await _profileGate.WaitAsync(ct);
  try
  {
   var audio=Audio();
   // Every target is checked before anything is changed.
   foreach(var level in profile.Levels)
   {
    if(level.Kind is "device" or "session" or "application")
    {
     // Application targets need no live session; sessions must exist and devices be controllable.
     // Every volume must be 0 to 100, and any other kind fails.
     var present=level.Kind=="device"?audio.Devices.Any(d=>d.Id==level.Id&&d.CanControl):level.Kind!="session"||audio.Sessions.Any(s=>s.Id==level.Id);
     if(present&&level.Volume is>=0and<=100)continue;
    }
    return new(false,"A profile's audio target is unavailable; refresh the profile in desktop settings");
   }
   var selectedOutput=profile.Output;
   // The selected output and input must exist with the matching direction.
   if((selectedOutput is{Length:>0}&&!audio.Devices.Any(d=>d.Id==selectedOutput&&d.Direction=="output"))||
   (profile.Input is{Length:>0}&&!audio.Devices.Any(d=>d.Id==profile.Input&&d.Direction=="input")))return new(false,"A profile's selected device is unavailable");
   // Each role key must parse, e.g. output:1, and its device must have the direction named before
   // the colon.
   foreach(var pair in profile.Defaults)if(!TryParseRole(pair.Key,out _)||!audio.Devices.Any(d=>d.Id==pair.Value&&pair.Key.StartsWith(d.Direction+":",StringComparison.Ordinal)))
    return new(false,"A profile's default device is unavailable");
    foreach(var level in profile.Levels)
    {
     if(level.Kind=="application")
     {
      // An application with no session now is skipped; each matching session gets the saved level.
      foreach(var session in audio.Sessions.Where(s=>MatchesApplication(s,level.Id)))
       if(!_native.Session(session.Id,level.Volume,level.Muted))return new(false,"An application level could not be restored");
      continue;
     }
     var applied=level.Kind=="device"
      ?_native.Device(level.Id,level.Volume,level.Muted)
      :_native.Session(level.Id,level.Volume,level.Muted);
    // A failure returns at once; changes already applied stay in place.
    if(!applied)return new(false,"Profile could not be applied completely");
   }
   // Roles first, then the selected output and microphone.
   foreach(var pair in profile.Defaults)
   {
    // Keys were validated above, so the role is set here.
    TryParseRole(pair.Key,out var role);
    if(!_native.DefaultDevice(pair.Value,role))
     return new(false,"A profile's audio role could not be restored");
   }
   var output=profile.Output;
   // Output and microphone are set with a null role after the per-role defaults.
   if(output is{Length:>0}&&!_native.DefaultDevice(output,null))return new(false,"Profile output is unavailable");
   var input=profile.Input;
   if(input is{Length:>0}&&!_native.DefaultDevice(input,null))return new(false,"Profile microphone is unavailable");
   // The profile's controls run in order; a disabled configured control is skipped.
   var configuredActions=_config.Get().Controls.Actions;
   foreach(var action in profile.Actions)
   {
    // Shortcut steps always run; an id missing from the config still goes to Action, which reports
    // it.
    if(!action.StartsWith("shortcut:",StringComparison.Ordinal)&&configuredActions.FirstOrDefault(a=>a.Id==action) is{Enabled:false})continue;
    var step=await Action(action,"",null,ct);
    if(!step.Ok)return step;
   }
   Invalidate();
     return new(true);
  }
  finally{_profileGate.Release();}
 }
 // Stops anything a now-disabled action started.
 public void StopDisabledControls()
 {
  // Only disabled actions are visited, and only radio, sound, task and server kinds have anything
  // to stop.
  foreach(var action in _config.Get().Controls.Actions.Where(a=>!a.Enabled))
  {
   if(action.Kind=="radio")StopRadio(action.Id,true);
   else if(action.Kind=="sound")_native.StopSound(action.Id);
   else if(action.Kind is"task"or"server")_tasks.StopIfRunning(action.Id);
  }
  Invalidate();
 }
 /// <summary>
 /// Resolves a shortcut reference or a configured action and runs it by kind.
 /// </summary>
 private async Task<DeckResult> Action(string id,string op,int? value,CancellationToken ct)
 {
  var config=_config.Get();
  if(id.StartsWith("shortcut:",StringComparison.Ordinal))return await ShortcutAction(config,id["shortcut:".Length..],op,ct);
  var action=config.Controls.Actions.FirstOrDefault(a=>a.Id==id);
  if(action==null)return new(false,"Choose a configured control in desktop settings");
  // A disabled control may still be stopped if its kind can keep running.
  if(!action.Enabled&&!(op=="stop"&&action.Kind is"task"or"server"or"sound"or"radio"))return new(false,"Control is disabled");
  switch(action.Kind)
  {
   // stop stops the task; any other op starts it.
   case"task":case"server":return _tasks.Start(action,op=="stop");
   case "shortcut":
   case "macro" or "focus" or "snippet" or "meeting" or "discord" or "project" or "app":return await ShortcutAction(config,action.Target,op,ct);
   case "keys":KeySender.SendKeys(action.Target);return new(true);
   case "text":KeySender.TypeText(action.Target);return new(true);
   case "sound":
    if(op=="stop")_native.StopSound(action.Id);
    else _native.Play(action.Id,action.Target,action.Device,Math.Clamp(action.Value,0,100));
    return new(true);
   case "radio":
     return await RunWithMediaFocusAsync(async token=>
     {
      // toggle stops a playing radio and otherwise starts it.
      if(op=="stop"||op=="toggle"&&IsRadioPlaying(action)){StopRadio(action.Id,true);return new DeckResult(true);}
      // The config is read again inside the focus gate, since the action may have been removed or
      // disabled while waiting.
      var current=_config.Get().Controls.Actions.FirstOrDefault(a=>a.Kind=="radio"&&a.Id==action.Id);
      if(current==null)return new DeckResult(false,"Choose a configured control in desktop settings");
      if(!current.Enabled)return new DeckResult(false,"Control is disabled");
      var started=await StartRadioAndPauseMediaCoreAsync(current,token);
      return new DeckResult(started,started?null:"Radio stream is unavailable");
     },ct);
    // The action's Device holds the MIDI output port number.
    case "midi":if(!int.TryParse(action.Device,out var midiPort))return new(false,"Choose a MIDI output port");
    _native.Midi(midiPort,action.Target,value??action.Value);return new(true);
    // Device holds the host:port endpoint; the phone's value, or else the configured one, is the
    // float sent.
    case "osc":await SendOsc(action.Device??"",action.Target,value??action.Value,ct);return new(true);
    case "workflow":return await Workflow(action,ct);
    // A successful playlist start stops any radio.
    case "playlist": if(_spotify==null)return new(false,"Spotify is unavailable");return await RunWithMediaFocusAsync(async token=>{var played=await _spotify.Act("playlist",action.Id,token);if(played.Ok)StopAllRadios();return played;},ct);
    case "plex-playlist":if(_plex==null)return new(false,"Plex is unavailable");return await RunWithMediaFocusAsync(async token=>{var playedPlex=await _plex.Act("playlist",action.Id,token);if(playedPlex.Ok)StopAllRadios();return playedPlex;},ct);
   case "audio-route":return await RouteAudio(action,ct);
   case "mixer":case "mixer-mute":return MixerAction(action,value);
   default:{var platform=await _native.PlatformAction(action.Kind,action.Target,action.Argument,value??action.Value,ct);return new(platform,platform?null:"Integration is unavailable or requires setup on the computer");}
  }
 }
 private static bool ShortcutRunning(Shortcut shortcut)
 {
  // Built-in commands and non-file URIs never count as running.
  if(shortcut.Cmd.StartsWith("builtin:",StringComparison.Ordinal)||Uri.TryCreate(shortcut.Cmd,UriKind.Absolute,out var uri)&&!uri.IsFile)return false;
  try
  {
   // Looks up processes by the executable's base name; only ones with a main window count, and
   // every process object is disposed.
   var name=Path.GetFileNameWithoutExtension(shortcut.Cmd);
   if(name.Length==0)return false;
   var processes=Process.GetProcessesByName(name);
   try{return processes.Any(p=>(nuint)p.MainWindowHandle>0);}
   finally{foreach(var p in processes)p.Dispose();}
  }catch{return false;}
 }
 /// <summary>
 /// Built-in keys, text and macro keep their kind, other built-ins become shortcut and everything
 /// else app; running state is checked on each call.
 /// </summary>
 private static DeckItem DescribeShortcut(Shortcut s)=>new(s.Id,s.Label,s.Cmd switch{"builtin:keys"=>"keys","builtin:text"=>"text","builtin:macro"=>"macro",_ when s.Cmd.StartsWith("builtin:",StringComparison.Ordinal)=>"shortcut",_=>"app"},ShortcutRunning(s)?"Running":null,true,null);
 private async Task<DeckResult> ShortcutAction(AgentConfig config,string id,string op,CancellationToken ct)
 {
  var shortcut=config.Shortcuts.FirstOrDefault(s=>s.Id==id);
  if(shortcut==null)return new(false,"Configured shortcut is missing");
  // The panel's focus button reveals a window that is already running. Starting the same
  // executable instead would open a second copy, which is worse than doing nothing.
  if(op=="focus"&&ShortcutRunning(shortcut))
  {
   var focused=await _native.PlatformAction("focus",shortcut.Cmd,null,0,ct);
   return new(focused,focused?null:"Windows could not focus the running application");
  }
  // Other ops, or focus when nothing is running, start the shortcut.
  var error=Shortcuts.Run(config,id,_log,_push,_master,false,null);
  return new(error==null,error==null?null:"Configured shortcut failed");
 }
 internal static byte[] OscPacket(string address,float value)
 {
  // The address must start with / and hold at most 256 printable ASCII characters without spaces.
  if(!address.StartsWith('/')||address.Length>256||address.Any(c=>c<'!'||c>'~'))throw new ArgumentException("Invalid OSC address");
  // Pads with at least one zero byte to a multiple of four: "/a" takes 4 bytes and "/abc" takes 8.
  static byte[] Text(string s){var b=Encoding.UTF8.GetBytes(s);var o=new byte[(b.Length+4)/4*4];b.CopyTo(o,0);return o;}
  var packet=new List<byte>(Text(address));packet.AddRange(Text(",f"));
  // The float is written big-endian, so 1.0 becomes 3F 80 00 00.
  var floatBytes=BitConverter.GetBytes(value);if(BitConverter.IsLittleEndian)Array.Reverse(floatBytes);packet.AddRange(floatBytes);
  return packet.ToArray();
 }
 private static async Task SendOsc(string endpoint,string address,int value,CancellationToken ct)
 {
  // An endpoint without a port gets -1 from Uri and is rejected along with out-of-range ports.
  if(!Uri.TryCreate("udp://"+endpoint,UriKind.Absolute,out var target)||target.Port is<1or>65535)throw new ArgumentException("Configure an OSC host and port");
  using var client=new System.Net.Sockets.UdpClient();
  var packet=OscPacket(address,value);
  await client.SendAsync(packet,target.Host,target.Port,ct);
 }
 // Listening is a separate opt-in on each platform.
 internal static bool ListeningAllowed(AgentConfig c)
  =>OperatingSystem.IsLinux()?c.Controls.LinuxListening:OperatingSystem.IsWindows()&&c.Controls.AllowListening;
 // Only a listen widget on the requesting device may open the stream.
 internal static bool MayListen(AgentConfig c,string deviceId,string widget)
  =>ListeningAllowed(c)&&PanelWidgets.Find(c,deviceId,widget,ListenWidgetType)!=null;
 /// <summary>
 /// Streams captured PC audio as newline-delimited JSON until the client leaves, permission is
 /// withdrawn or the chosen output changes.
 /// </summary>
 public async Task Listen(string deviceId,string widget,HttpResponse response,CancellationToken ct)
 {
  if(!MayListen(_config.Get(),deviceId,widget)){response.StatusCode=403;return;}
  // With a zero timeout, a third concurrent listener is turned away at once.
  if(!await _listeners.WaitAsync(0,ct)){response.StatusCode=429;return;}
  var device=ChosenOutput(_config.Get());
  using var listening=CancellationTokenSource.CreateLinkedTokenSource(ct);
  // The stream stays valid only while this device's listen widget exists and the chosen output is
  // the one it started with.
  bool Current(){var c=_config.Get();return MayListen(c,deviceId,widget)&&ChosenOutput(c)==device;}
  // The watcher cancels the stream when permission or output changes, checked every ListenCheckMs.
  var watch=Task.Run(async()=>{try{while(!listening.IsCancellationRequested){await Task.Delay(ListenCheckMs,listening.Token);if(!Current()){listening.Cancel();return;}}}catch(OperationCanceledException){}});
  try
  {
   response.ContentType="application/x-ndjson";
   // Each packet becomes one camelCase JSON line, flushed at once.
   await foreach(var packet in _native.Listen(device,listening.Token).WithCancellation(listening.Token))
   {
    if(!Current())break;
    await response.WriteAsync(JsonSerializer.Serialize(packet,new JsonSerializerOptions{PropertyNamingPolicy=JsonNamingPolicy.CamelCase})+"\n",listening.Token);
    await response.Body.FlushAsync(listening.Token);
   }
  }
  catch(OperationCanceledException)when(listening.IsCancellationRequested&&!ct.IsCancellationRequested){}
  catch(ListenDeviceUnavailableException ex)when(!response.HasStarted)
  {_log.LogWarning("listen to PC audio: {Msg}",ex.Message);response.StatusCode=StatusCodes.Status503ServiceUnavailable;}
  finally{listening.Cancel();try{await watch;}catch{}_listeners.Release();}
 }
 /// <summary>
 /// Only Windows picks a listen device from the config; elsewhere the empty string is passed.
 /// </summary>
 private static string ChosenOutput(AgentConfig c)=>OperatingSystem.IsWindows()?c.Controls.ListenDevice:"";
 /// <summary>
 /// Polling loop; on exit it detaches the radio handler, restores leases, ducking and fades, awaits
 /// task stop, then releases the mixer and backend.
 /// </summary>
 protected override async Task ExecuteAsync(CancellationToken stoppingToken)
 {
  try
  {
   while(!stoppingToken.IsCancellationRequested)
    {
   // Retries before Tick, so a failed panic mute is retried even when Tick throws.
   using(_pttGate.EnterScope())RetryPanicMutes();
       // false is the normal sweep; shutdown sweeps with true.
       _ptt.Sweep(false);
     try{await Tick(stoppingToken);}catch(OperationCanceledException)when(stoppingToken.IsCancellationRequested){throw;}catch(Exception ex){_log.LogDebug(ex,"Control Deck polling failed; retrying");}
    // A fixed 250 ms pause between rounds.
    await Task.Delay(250,stoppingToken);
   }
  }catch(OperationCanceledException)when(stoppingToken.IsCancellationRequested){}
  finally{_native.SoundStopped-=OnNativeSoundStopped;_ptt.Sweep(true);RestoreDucking();using(_state.EnterScope())foreach(var player in _fades.Keys.ToArray())RestoreFade(player);await _tasks.StopAsync();DisposeMixer();_native.Dispose();}
 }
 internal async Task<RadioLogo?> RadioLogoAsync(string id,CancellationToken ct)
 {
  // Blank ids and ids over 128 characters get no logo.
  if(string.IsNullOrWhiteSpace(id)||id.Length>128)return null;
  var config=_config.Get().Controls;
  var action=config.Actions.FirstOrDefault(a=>a.Id==id&&a.Kind=="radio");
  return action==null?null:await _logos.GetAsync(action,config.AllowOnlineRadioLogos,ct);
 }
 /// <summary>
 /// Restores volumes and releases resources like the end of ExecuteAsync, but disposes tasks
 /// instead of awaiting their stop, and also disposes the logo cache.
 /// </summary>
 public override void Dispose()
 {
  _native.SoundStopped-=OnNativeSoundStopped;
  base.Dispose();
  _ptt.Sweep(true);
  RestoreDucking();
  using(_state.EnterScope())foreach(var player in _fades.Keys.ToArray())RestoreFade(player);
  _tasks.Dispose();
  DisposeMixer();
  _native.Dispose();
  _logos.Dispose();
 }
    private static readonly HashSet<string> MeterWidgets=new(new[]{"audio-mixer","app-volume","device-volume","audio-balance","audio-meter"},StringComparer.Ordinal);
 internal static bool TryParseRole(string text,out int role)
 {
  var parts=text.Split(':');
  role=-1;
  // Example: output:1 gives true and role 1; input:3 or output:x gives false.
  return parts.Length==2&&parts[0] is "input" or "output"&&int.TryParse(parts[1],out role)&&role is>=0 and<=2;
 }
 /// <summary>
 /// Fades each due player's sessions over its last 30 s, then pauses it at the deadline and undoes
 /// the fade.
 /// </summary>
 internal async Task TickSleep(CancellationToken ct)
 {
  (string Player,long At)[] pending;using(_state.EnterScope())pending=_sleep.Select(p=>(p.Key,p.Value)).ToArray();
  foreach(var registration in pending)
  {
   // Remaining time in _now milliseconds; fading starts at 30 s left.
   long remaining=registration.At-_now();
    // In the last 30 seconds the player's sessions fade down; a level changed meanwhile is left as it is.
   if(remaining<=30000)
   {
    using(_state.EnterScope())
    {
     // Skips a timer cancelled or reset since the snapshot was taken.
     if(!_sleep.TryGetValue(registration.Player,out var at)||at!=registration.At)continue;
     var audio=_native.Audio();
     // A session belongs to the player when its name or process name matches the player id.
     var active=audio.Sessions.Where(s=>PlayerSessionMatches(registration.Player,s.Name)||s.ProcessName is{Length:>0}&&PlayerSessionMatches(registration.Player,s.ProcessName));
     if(!_fades.TryGetValue(registration.Player,out var originals))_fades[registration.Player]=originals=[];
     foreach(var session in active)
     {
      // A session ducked to its duck level is first put back to its original, which becomes the
      // fade's start; a level differing from the last fade target marks the session -1, so it is
      // no longer faded or restored.
      if(_duck.Remove(session.Id,out var ducked)&&session.Volume==ducked.Target)
      {if(_native.Session(session.Id,ducked.Original)&&!originals.ContainsKey(session.Id))originals[session.Id]=(ducked.Original,ducked.Original);}
      else if(originals.TryGetValue(session.Id,out var original)&&session.Volume!=original.Target)originals[session.Id]=(-1,session.Volume);else
      {
       // On first sight, the current volume is the fade's start.
       if(!originals.ContainsKey(session.Id))original=(session.Volume,session.Volume);
       // The level scales with time left: a start of 80 with 15,000 ms remaining gives 40.
       if(original.Original>=0){var level=(int)Math.Round(original.Original*Math.Clamp(remaining/30000.0,0,1));if(_native.Session(session.Id,level))originals[session.Id]=(original.Original,level);}
      }
     }
     Invalidate();
    }
   }
   // Timers not yet due wait for a later tick.
   if(remaining>0)continue;
   // Pauses at the deadline; the timer and fade are cleared only if no newer timer replaced it,
   // even when the pause throws.
   try{await _native.MediaAction(registration.Player,"pause",0,ct);}finally{using(_state.EnterScope())if(_sleep.GetValueOrDefault(registration.Player)==registration.At){_sleep.Remove(registration.Player);RestoreFade(registration.Player);}}
  }
 }
 /// <summary>
 /// One polling round: radios, sleep timers, then ducking under _state.
 /// </summary>
 private async Task Tick(CancellationToken ct)
 {
  ReconcileRadios();
  await TickSleep(ct);
  using(_state.EnterScope())
  {
  // Turning ducking off restores ducked sessions.
  if(_duckPercent==null){RestoreDucking();return;}
  var audio=Audio();
  // Ducking only applies while an unmuted input is picking up sound.
  if(!audio.Devices.Any(d=>d.Direction=="input"&&!d.Muted&&d.Peak>0.035)){RestoreDucking();return;}
  // Sessions of this process, ones being faded and ones already ducked are left alone.
  foreach(var s in audio.Sessions.Where(s=>s.Pid!=Environment.ProcessId))
   if(!_fades.Values.Any(levels=>levels.ContainsKey(s.Id))&&!_duck.ContainsKey(s.Id)){var level=(int)Math.Round(s.Volume*_duckPercent.Value/100.0);if(_native.Session(s.Id,level))_duck[s.Id]=(s.Volume,level);}
  }
 }
 private void RestoreDucking(){using(_state.EnterScope()){
  if(_duck.Count==0)return;
  var audio=_native.Audio();
  // Sessions still at the ducked level get their original back, a later user change is kept, and
  // every entry is dropped.
  foreach(var (id,level) in _duck.ToArray()){var session=audio.Sessions.FirstOrDefault(s=>s.Id==id);if(session!=null&&session.Volume==level.Target)_native.Session(id,level.Original);_duck.Remove(id);}
  Invalidate();
 }}
 private void OnNativeSoundStopped(string id)
 {
  using(_radioGate.EnterScope())
  {
   // The player-end callback can race with a just-completed replacement start.
   // Recheck the native handle state under the shared radio mutation gate.
   if(_native.ActionState(new(){Id=id,Kind="radio"})=="Playing") return;
   // Runs only when the backend no longer reports this radio playing.
   OnNativeSoundStoppedCore(id);
  }
 }
 private void OnNativeSoundStoppedCore(string id)
 {
  var now=_now();
  var changed=false;
  using(_radioState.EnterScope())
  {
   // Elapsed time freezes only for the last radio while it had a start time, so the paused view
   // can show it.
   if(_activeRadios.Remove(id))
   {
    changed=true;
    if(_lastRadioId==id&&_radioStartedAt>0)
    {
     _radioElapsedMs=Math.Max(0L,now-_radioStartedAt);
     _radioStartedAt=0;
    }
   }
  }
  if(changed)Invalidate();
 }
// Drops radios whose player has ended or whose control was removed or disabled.
 internal void ReconcileRadios(bool waitForGate=false)
 {
  if(!waitForGate)
  {
   // Fast path without the gate when no radio is active or remembered.
   using(_radioState.EnterScope())if(_activeRadios.Count==0&&_lastRadioId==null)return;
   // The polling tick does not wait on a radio operation in progress; it tries again next round.
   if(!_radioGate.TryEnter())return;
  }
  else _radioGate.Enter();
  try
  {
   string[] activeSnapshot;
   List<DeckAction> actions;
   using(_radioState.EnterScope())
   {
    if(_activeRadios.Count==0&&_lastRadioId==null)return;
    activeSnapshot=_activeRadios.ToArray();
   }
   actions=_config.Get().Controls.Actions;
   var changed=false;
   foreach(var id in activeSnapshot)
   {
    // Removed or disabled radios are stopped and forgotten.
    var action=actions.FirstOrDefault(a=>a.Kind=="radio"&&a.Id==id&&a.Enabled);
    if(action==null)
    {
     _native.StopSound(id);
     using(_radioState.EnterScope())
     {
      if(_activeRadios.Remove(id))changed=true;
      if(_lastRadioId==id)
      {
       _lastRadioId=null;
       _radioStartedAt=0;
       _radioElapsedMs=0;
       changed=true;
      }
     }
     continue;
    }
    var state=_native.ActionState(action);
    // A null state is treated as unknown and keeps the radio active.
    if(state is not null and not "Playing")
    {
     var now=_now();
     using(_radioState.EnterScope())
     {
      if(_activeRadios.Remove(id))
      {
       changed=true;
       if(_lastRadioId==id&&_radioStartedAt>0)
       {
        _radioElapsedMs=Math.Max(0L,now-_radioStartedAt);
        _radioStartedAt=0;
       }
      }
     }
    }
   }
   using(_radioState.EnterScope())
   {
    // A remembered radio is forgotten once it is removed or disabled.
    if(_lastRadioId!=null&&!actions.Any(a=>a.Kind=="radio"&&a.Id==_lastRadioId&&a.Enabled))
    {
     _lastRadioId=null;
     _radioStartedAt=0;
     _radioElapsedMs=0;
     changed=true;
    }
   }
   if(changed)Invalidate();
  }
  finally{_radioGate.Exit();}
 }
 public void StopAllRadios(string? exceptId=null,bool clearLast=true)
 {
  using(_radioGate.EnterScope()){StopAllRadiosCore(exceptId,clearLast);}
 }
 private void StopAllRadiosCore(string? exceptId,bool clearLast)
 {
  var now=_now();
  string[] playingRadios;
  using(_radioState.EnterScope())
  {
   // Every active radio except exceptId leaves the active set.
   playingRadios=_activeRadios.Where(id=>id!=exceptId).ToArray();
   if(exceptId==null)_activeRadios.Clear();
   else _activeRadios.RemoveWhere(id=>id!=exceptId);
   // A full stop forgets the last radio; otherwise the last radio, unless it is the one kept, has
   // its elapsed time frozen.
   if(clearLast&&exceptId==null){_lastRadioId=null;_radioStartedAt=0;_radioElapsedMs=0;}
   else if(_lastRadioId!=exceptId&&_radioStartedAt>0)
   {
    _radioElapsedMs=Math.Max(0L,now-_radioStartedAt);
    _radioStartedAt=0;
   }
  }
  // Configured radios are stopped as well as tracked ones, so a player no longer tracked still
  // stops.
  var candidates=_config.Get().Controls.Actions.Where(a=>a.Kind=="radio"&&a.Id!=exceptId).Select(a=>a.Id).Concat(playingRadios).Distinct(StringComparer.Ordinal).ToArray();
  foreach(var id in candidates)_native.StopSound(id);
  Invalidate();
 }
 private void StopRadio(string id,bool clearLast=false)
 {
  using(_radioGate.EnterScope())
  {
   var now=_now();
   using(_radioState.EnterScope())
   {
    var wasActive=_activeRadios.Remove(id);
    // clearLast forgets the radio; otherwise it stays as the paused last radio with its elapsed
    // time.
    if(clearLast)
    {
     if(_lastRadioId==id||wasActive)
     {
      _lastRadioId=null;
      _radioStartedAt=0;
      _radioElapsedMs=0;
     }
    }
    else if(_lastRadioId==id||wasActive)
    {
     _lastRadioId=id;
     if(_radioStartedAt>0)
     {
      _radioElapsedMs=Math.Max(0L,now-_radioStartedAt);
      _radioStartedAt=0;
     }
    }
   }
   _native.StopSound(id);
   Invalidate();
  }
 }
 private bool StartRadio(DeckAction action)
 {
  using var _=_radioGate.EnterScope();
  // The radio must still be configured and enabled when the start begins.
  if(!_config.Get().Controls.Actions.Any(a=>a.Kind=="radio"&&a.Id==action.Id&&a.Enabled))return false;
  // Stops the other radios but leaves the last-radio record for this start to replace.
  StopAllRadiosCore(action.Id,false);
  try{_native.Play(action.Id,action.Target,action.Device,Math.Clamp(action.Value,0,100));}
  catch(Exception ex){
   _log.LogDebug(ex,"Radio stream {Id} failed to open",action.Id);
   using(_radioState.EnterScope())
   {
    _activeRadios.Remove(action.Id);
   }
   Invalidate();
   return false;
  }
  // The config is checked again after the player opened, undoing the start if the radio was
  // disabled meanwhile.
  if(!_config.Get().Controls.Actions.Any(a=>a.Kind=="radio"&&a.Id==action.Id&&a.Enabled))
  {
   _native.StopSound(action.Id);
   using(_radioState.EnterScope())
   {
    _activeRadios.Remove(action.Id);
    // Leave last-radio state unchanged so a concurrently saved switch-back intent wins.
   }
   Invalidate();
   return false;
  }
  var state=_native.ActionState(action);
  // A null state, which is unknown, counts as started.
  var accepted=state==null||state=="Playing";
  var now=_now();
  using(_radioState.EnterScope())
  {
   if(accepted)
   {
    _activeRadios.Add(action.Id);
    _lastRadioId=action.Id;
    _radioStartedAt=now;
    _radioElapsedMs=0;
   }
   else _activeRadios.Remove(action.Id);
  }
  Invalidate();
  return accepted;
 }
 internal bool IsRadioPlaying(DeckAction action)
 {
  using(_radioState.EnterScope())
  {
   return _activeRadios.Contains(action.Id);
  }
 }
 // A playing or paused radio stands in for the system media, unless other media is playing.
 public MediaSnapshot? EffectiveMedia(MediaSnapshot? systemMedia)
 {
  var playing=GetPlayingRadioAction();
  if(playing!=null)
  {
   var now=_now();
   long started;
   using(_radioState.EnterScope())
   {
    // A playing radio without a start time gets one now, so elapsed counts from here.
    if(_radioStartedAt<=0)_radioStartedAt=now;
    started=_radioStartedAt;
   }
   return new("Internet Radio",string.IsNullOrWhiteSpace(playing.Label)?playing.Id:playing.Label,
    "Live stream","",true,Math.Max(0L,now-started),0,0,false,1);
  }
  // Other media playing takes over, and the paused radio is forgotten.
  if(systemMedia is{Playing:true})
  {
   using(_radioState.EnterScope())
   {
    _lastRadioId=null;
    _radioStartedAt=0;
    _radioElapsedMs=0;
   }
   return systemMedia;
  }
  string? pausedId;long elapsed;
  using(_radioState.EnterScope())
  {
   pausedId=_lastRadioId;
   elapsed=_radioElapsedMs;
  }
  if(pausedId!=null)
  {
   // A paused radio removed from the config is no longer shown.
   var radio=_config.Get().Controls.Actions.FirstOrDefault(a=>a.Kind=="radio"&&a.Id==pausedId);
   if(radio!=null)return new("Internet Radio",string.IsNullOrWhiteSpace(radio.Label)?radio.Id:radio.Label,
    "Paused","",false,elapsed,0,0,false,1);
  }
  return systemMedia;
 }
 private DeckAction? GetPlayingRadioAction()
 {
  var radios=_config.Get().Controls.Actions.Where(a=>a.Kind=="radio").ToArray();
  if(radios.Length==0)return null;
  var now=_now();
  using(_radioState.EnterScope())
  {
   // Prefers the last radio while active; otherwise the first active radio in config order becomes
   // the last one.
   if(_lastRadioId!=null&&_activeRadios.Contains(_lastRadioId))
   {
    var preferred=radios.FirstOrDefault(a=>a.Id==_lastRadioId);
    if(preferred!=null)return preferred;
   }
   foreach(var radio in radios)
   {
    if(_activeRadios.Contains(radio.Id))
    {
     _lastRadioId=radio.Id;
     if(_radioStartedAt<=0)_radioStartedAt=now;
     return radio;
    }
   }
  }
  return null;
 }
 // Media actions that may start or stop a radio run one at a time.
 internal async Task<T> RunWithMediaFocusAsync<T>(Func<CancellationToken,Task<T>> work,CancellationToken ct)
 {
  await _focusGate.WaitAsync(ct);
  try{return await work(ct);}finally{_focusGate.Release();}
 }
 private async Task<bool> StartRadioAndPauseMediaCoreAsync(DeckAction action,CancellationToken ct)
 {
  ct.ThrowIfCancellationRequested();
  if(!StartRadio(action))return false;
  // Pausing other media uses its own timeout, not the caller's token, and a timeout still counts
  // as a start.
  using(var pause=new CancellationTokenSource(MediaPauseTimeout))
  {
   try{await PauseActiveSystemMediaAsync(pause.Token);}
   catch(OperationCanceledException){_log.LogDebug("Pausing the other media timed out after radio {Id} started",action.Id);}
  }
  return true;
 }
 // Media keys step through the radios while a radio is playing or paused; null leaves them to the system player.
public Task<bool?> TryControlRadioMediaAsync(string action,MediaSnapshot? systemMedia,CancellationToken ct)=>RunWithMediaFocusAsync(token=>TryControlRadioMediaCoreAsync(action,systemMedia,token),ct);
 internal async Task<bool?> TryControlRadioMediaCoreAsync(
  string action,MediaSnapshot? systemMedia,CancellationToken ct)
 {
  ct.ThrowIfCancellationRequested();
  var radios=_config.Get().Controls.Actions.Where(a=>a.Kind=="radio").ToArray();
  if(radios.Length==0)return null;
  var playing=GetPlayingRadioAction();
  string? lastId;
  using(_radioState.EnterScope())lastId=_lastRadioId;
  // With nothing playing, the last radio is current only while no system media plays.
  var current=playing??(lastId!=null&&systemMedia?.Playing!=true
   ?radios.FirstOrDefault(a=>a.Id==lastId):null);
  if(current==null)return null;
  // An id no longer in the list starts the cycle at index 0.
  int idx=Math.Max(0,Array.FindIndex(radios,a=>a.Id==current.Id));
  switch(action)
  {
   // playpause starts a paused, enabled radio, or stops the playing one while keeping it as
   // paused.
   case"playpause":
    if(playing==null)return current.Enabled&&await StartRadioAndPauseMediaCoreAsync(current,ct);
    StopRadio(playing.Id);
    return true;
   case"next":
    for(int step=1;step<=radios.Length;step++)
    {
     ct.ThrowIfCancellationRequested();
     // Tries each radio at most once, skipping disabled or failed ones; with 3 radios at index 2,
     // step 1 picks index 0 and step 3 comes back to the current one.
     var next=radios[(idx+step)%radios.Length];
     if(next.Enabled&&await StartRadioAndPauseMediaCoreAsync(next,ct))return true;
    }
    return false;
   case"prev":
    for(int step=1;step<=radios.Length;step++)
    {
     ct.ThrowIfCancellationRequested();
     // Adding Length times step keeps the index non-negative: with 3 radios at index 0, step 1
     // gives (0-1+3)%3=2.
     var previous=radios[(idx-step+radios.Length*step)%radios.Length];
     if(previous.Enabled&&await StartRadioAndPauseMediaCoreAsync(previous,ct))return true;
    }
    return false;
  }
  return false;
 }
 private async Task PauseActiveSystemMediaAsync(CancellationToken ct)
 {
  try{await _native.PauseCurrentMedia(ct);}
  catch(OperationCanceledException)when(ct.IsCancellationRequested){throw;}
  catch{/* The radio has already started; media state read/pause failure is non-fatal. */}
 }
 private async Task<DeckResult> Workflow(DeckAction action,CancellationToken ct)
 {
  // The target must be owner/repo and the argument a workflow file name, each made of letters,
  // digits, _, . and -.
  if(!Regex.IsMatch(action.Target,@"\A[A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+\z")
   ||!Regex.IsMatch(action.Argument??"",@"\A[A-Za-z0-9_.-]+\z"))return new(false,"Configure a repository and workflow filename");
  var gh=ToolProcess.Find("gh");if(gh==null)return new(false,"Install and sign in to GitHub CLI on the computer");
  var psi=new ProcessStartInfo(gh);foreach(var a in new[]{"workflow","run",action.Argument!,"--repo",action.Target})psi.ArgumentList.Add(a);
  if(!string.IsNullOrWhiteSpace(action.Device)){psi.ArgumentList.Add("--ref");psi.ArgumentList.Add(action.Device);}
  // Dispatch is given 20 s.
  var result=await ToolProcess.RunAsync(psi,TimeSpan.FromSeconds(20),ct);
  _actionResults[action.Id]=result.ExitCode==0?"Workflow dispatched":"Dispatch failed";
  return new(result.ExitCode==0,result.ExitCode==0?null:"GitHub refused the workflow; check the computer's GitHub CLI account");
 }
 private async Task<DeckResult> RouteAudio(DeckAction action,CancellationToken ct)
 {
  // Backend routing is used when available; on Windows a configured executable is the fallback.
  var native=_native.CanRouteApplications;
  var path=_config.Get().Controls.MixerExecutable;
  if(!native&&(!OperatingSystem.IsWindows()||string.IsNullOrWhiteSpace(path)||!File.Exists(path)))
   return new(false,OperatingSystem.IsWindows()?"Configure SoundVolumeView on the computer to use application routing":OperatingSystem.IsLinux()?"Application routing needs pactl and a running sound server on the computer":"Application routing is not available on this computer");
  // The app name must be 1 to 256 characters and Device a present output.
  if(string.IsNullOrWhiteSpace(action.Target)||action.Target.Length>256||action.Device==null||!Audio().Devices.Any(d=>d.Id==action.Device&&d.Direction=="output"))return new(false,"Choose an application and an active output device");
  if(native)
  {
   var moved=_native.RouteApplication(action.Target,action.Device,ct);
   Invalidate();
   // A positive count means moved, 0 means no playing session, and a negative count means failure.
   _actionResults[action.Id]=moved switch{>0=>"Routed",0=>"Not playing",_=>"Routing request failed"};
   return moved switch{>0=>new(true),0=>new(false,"The application is not playing any audio right now"),_=>new(false,"The application routing request failed")};
  }
  // Runs the executable with /SetAppDefault, the device, all and the app name, limited to 10 s.
  var psi=new ProcessStartInfo(path!);foreach(var argument in new[]{"/SetAppDefault",action.Device,"all",action.Target})psi.ArgumentList.Add(argument);
  var result=await ToolProcess.RunAsync(psi,TimeSpan.FromSeconds(10),ct);
  _actionResults[action.Id]=result.ExitCode==0?"Routing requested":"Routing request failed";
  return new(result.ExitCode==0,result.ExitCode==0?null:"The application routing request failed");
 }
 // Only strip and bus parameters can be addressed through Voicemeeter's installed DLL.
 internal static bool MixerParameter(string name)=>Regex.IsMatch(name,@"\A(?:Strip|Bus)\[(?:[0-9]|[1-5][0-9]|6[0-3])\]\.(?:Gain|Mute|Solo|Mono|A[1-5]|B[1-3])\z",RegexOptions.CultureInvariant);
 /// <summary>
 /// Login, logout and the dirty check share this signature.
 /// </summary>
 [UnmanagedFunctionPointer(CallingConvention.StdCall)]private delegate int VmLogin();
 [UnmanagedFunctionPointer(CallingConvention.StdCall,CharSet=CharSet.Ansi)]private delegate int VmGet([MarshalAs(UnmanagedType.LPStr)]string name,out float value);
 [UnmanagedFunctionPointer(CallingConvention.StdCall,CharSet=CharSet.Ansi)]private delegate int VmSet([MarshalAs(UnmanagedType.LPStr)]string name,float value);
 /// <summary>
 /// Resolves an export by name; a missing export throws, which ConnectMixer catches.
 /// </summary>
 private T Get<T>(string name)where T:Delegate=>Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_mixerLibrary,name));
 private bool ConnectMixer()
 {
  if(!OperatingSystem.IsWindows())return false;
  var path=_config.Get().Controls.MixerLibrary;
  if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))return false;
  // Reuses the loaded library while the configured path is unchanged; a new path unloads the old
  // one first.
  if(_mixerLibrary!=IntPtr.Zero&&path==_mixerPath)return true;
  DisposeMixer();
  try
  {
   _mixerLibrary=NativeLibrary.Load(path);_mixerPath=path;
   // All exports resolve before login; a negative login result unloads the library again.
   var login=Get<VmLogin>("VBVMR_Login");_vmLogout=Get<VmLogin>("VBVMR_Logout");_vmDirty=Get<VmLogin>("VBVMR_IsParametersDirty");_vmGet=Get<VmGet>("VBVMR_GetParameterFloat");_vmSet=Get<VmSet>("VBVMR_SetParameterFloat");
   if(login()<0){DisposeMixer();return false;}return true;
  }catch{DisposeMixer();return false;}
 }
 private string? MixerValue(DeckAction action)
 {
  using var _=_mixerGate.EnterScope();
  // Reads only after the dirty check succeeds and the get returns 0; finite values print with up
  // to two decimals, e.g. -6.25 or 1.
  return MixerParameter(action.Target)&&ConnectMixer()&&_vmDirty!()>=0&&_vmGet!(action.Target,out var current)==0&&float.IsFinite(current)?current.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture):null;
 }
 private DeckResult MixerAction(DeckAction action,int? value)
 {
  using var _=_mixerGate.EnterScope();
  if(!MixerParameter(action.Target)||!ConnectMixer()||_vmDirty!()<0)
   return new(false,"Configure the installed Voicemeeter Remote DLL and start its audio engine");
  // Gain is clamped to -60..12 and other parameters to 0..1, so 20 on a Gain gives 12 and 5 on a
  // Mute gives 1.
  var set=action.Target.EndsWith(".Gain",StringComparison.Ordinal)?Math.Clamp(value??action.Value,-60,12):Math.Clamp(value??action.Value,0,1);
  return _vmSet!(action.Target,set)==0?new(true):new(false,"Voicemeeter refused the parameter");
 }
 private void DisposeMixer()
 {
  using var _=_mixerGate.EnterScope();
  if(_mixerLibrary==IntPtr.Zero)return;
  // Logout errors are ignored so that freeing the library still goes ahead.
  try{_vmLogout?.Invoke();}catch{}
  NativeLibrary.Free(_mixerLibrary);_mixerLibrary=IntPtr.Zero;
  _mixerPath=null;_vmGet=null;_vmSet=null;_vmLogout=_vmDirty=null;
 }
 private DeckItem Describe(DeckAction action)
 {
  // Tasks report their own state; other kinds show their last recorded result.
  var state=action.Kind is"task"or"server"?_tasks.State(action.Id):_actionResults.GetValueOrDefault(action.Id);var available=true;
  // Services show the backend state and are unavailable when it gives none.
  if(action.Kind=="service"){state=_native.ActionState(action)??"Service unavailable";available=state!="Service unavailable";}
  if(action.Kind is"sound"or"radio")
  {
   if(action.Kind=="radio")
   {
    // When a concurrency operation (Stop/Start/EffectiveMedia) holds _radioGate,
    // read the recorded radio state instead of making a native process call that
    // can block for up to 3 seconds. Return Stopped when no playing state exists.
    if(_radioGate.TryEnter())
    {
     try
     {
      // A reading other than Playing updates the radio state the same way an end callback would.
      state=_native.ActionState(action);
      if(state is not null and not "Playing") OnNativeSoundStoppedCore(action.Id);
     }
     finally{_radioGate.Exit();}
    }
    else
    {
     state=IsRadioPlaying(action)?"Playing":"Stopped";
    }
   }
   else state=_native.ActionState(action);
   // On Windows, playback stays available even without a state; elsewhere no state means no player
   // program was found.
   available=OperatingSystem.IsWindows()||state!=null;
   state??=OperatingSystem.IsWindows()?"Playback unavailable":"Install ffplay, mpv, or vlc";
  }
  if(action.Kind=="workflow"&&ToolProcess.Find("gh")==null){available=false;state="Install GitHub CLI";}
  if(action.Kind=="playlist"&&string.IsNullOrWhiteSpace(_config.Get().Controls.SpotifyClientId)&&string.IsNullOrWhiteSpace(_config.Get().Controls.SpotifyToken)){available=false;state="Connect Spotify in desktop settings";}
  if(action.Kind=="plex-playlist"&&(string.IsNullOrWhiteSpace(_config.Get().Controls.PlexUrl)||string.IsNullOrWhiteSpace(_config.Get().Controls.PlexToken))){available=false;state="Connect Plex in desktop settings";}
  // MIDI needs a port number among the discovered ports.
  if(action.Kind=="midi"&&(!int.TryParse(action.Device,out var midiPort)||!_midi.Any(p=>p.Id==midiPort.ToString()))){available=false;state="MIDI port unavailable";}
  if(action.Kind is"app"or"project"or"shortcut"or"focus")
  {
    var shortcut=_config.Get().Shortcuts.FirstOrDefault(s=>s.Id==action.Target);available=shortcut!=null;
    state=shortcut==null?"Shortcut is missing":ShortcutRunning(shortcut)?"Running":"Ready";
  }
  if(action.Kind is"mixer"or"mixer-mute"){state=MixerValue(action);available=state!=null;state??="Mixer is not connected";}
  if(action.Kind=="audio-route"&&!_native.CanRouteApplications&&(!OperatingSystem.IsWindows()||string.IsNullOrWhiteSpace(_config.Get().Controls.MixerExecutable)||!File.Exists(_config.Get().Controls.MixerExecutable)))
  {available=false;state=OperatingSystem.IsWindows()?"Configure SoundVolumeView":OperatingSystem.IsLinux()?"Needs pactl and a sound server":"Unavailable";}
  // The logo cache key is cut to 12 characters.
  var cacheKey=action.Kind=="radio"?RadioLogoCache.CacheKey(action,_config.Get().Controls.AllowOnlineRadioLogos)[..12]:null;
  return new(action.Id,action.Label,action.Kind,state,available,cacheKey);
 }
 // A player id matches a session name with or without ".exe", also after a '!' separator.
 internal static bool PlayerSessionMatches(string player,string application)
 {
  // Strips a trailing .exe and lowercases.
  static string Clean(string text)=>(text.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)?text[..^4]:text).ToLowerInvariant();
  var search=Clean(application);var separator=player.IndexOf('!');
  // Example: player "pkg!Player" matches session "player.exe"; application names of two characters
  // or fewer never match.
  return search.Length>2&&(Clean(player)==search||separator>=0&&Clean(player[(separator+1)..])==search);
 }
 private void RestoreFade(string player)
 {
  // Nothing happens when the player has no fade.
  if(!_fades.Remove(player,out var originals))return;
  var audio=_native.Audio();
  foreach(var (id,level) in originals)
  {
   var expected=level.Item2;
   // Only sessions still at the fade's last level are restored; sessions marked -1 are skipped.
   if(level.Item1>=0&&audio.Sessions.FirstOrDefault(s=>s.Id==id)?.Volume==expected)_native.Session(id,level.Item1);
  }
  Invalidate();
 }
}
