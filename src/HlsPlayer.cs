using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Windows.Devices.Enumeration;
using Windows.Media.Core;
using Windows.Media.Devices;
using Windows.Media.Playback;
using Windows.Media.Streaming.Adaptive;

namespace ZenreNo.Agent;

/// <summary>
/// Native HLS playback for preview/call relay.
/// </summary>
internal static class HlsPlayer {
    /// <summary>
    /// Blocks the caller for up to 10 s to create the source, plus up to 2 s to look up the device.
    /// Throws when the source can't be created. onStopped fires at most once and never after
    /// Dispose.
    /// </summary>
    public static Handle Open(Uri uri, string? deviceId, int volume, Action onStopped,
        ILogger? log = null) {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var creation = AdaptiveMediaSource.CreateFromUriAsync(uri).AsTask(timeout.Token)
            .GetAwaiter().GetResult();
        if (creation.Status != AdaptiveMediaSourceCreationStatus.Success || creation.MediaSource is null)
            throw new InvalidOperationException($"HLS adaptive source failed ({creation.Status})");
        var adaptive = creation.MediaSource;
        MediaSource? source = null;
        MediaPlayer? player = null;
        try {
            source = MediaSource.CreateFromAdaptiveMediaSource(adaptive);
            player = new MediaPlayer {
                AudioCategory = MediaPlayerAudioCategory.Media,
                Volume = Math.Clamp(volume, 0, 100) / 100.0
            };
            // Keeps the stream detached from the system media transport controls.
            player.CommandManager.IsEnabled = false;
            if (!string.IsNullOrWhiteSpace(deviceId)) {
                try {
                    using var deviceTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    var devices = DeviceInformation.FindAllAsync(MediaDevice.GetAudioRenderSelector()).AsTask(deviceTimeout.Token).GetAwaiter().GetResult();
                    var device = devices.FirstOrDefault(d => HlsPlaylist.MatchesAudioRenderDevice(d.Id, deviceId));
                    if (device is not null) player.AudioDevice = device;
                    else log?.LogWarning("HLS output device {DeviceId} was not found among active render endpoints; using default output", deviceId);
                } catch (Exception ex) {
                    log?.LogWarning(ex, "Failed to select HLS output device {DeviceId}; using default output", deviceId);
                }
            }

            var handle = new Handle(player, source, adaptive, onStopped);
            player.MediaEnded += (_, _) => handle.NotifyStopped();
            player.MediaFailed += (_, args) => {
                log?.LogDebug("HLS playback failed ({Error}): {Message}", args.Error, args.ErrorMessage);
                handle.NotifyStopped();
            };
            // The source is set after the handlers are attached, so an immediate end or failure is
            // not missed.
            player.Source = source;
            player.Play();
            return handle;
        } catch {
            player?.Dispose();
            source?.Dispose();
            adaptive.Dispose();
            throw;
        }
    }

    internal sealed class Handle : IDisposable {
        private MediaPlayer _player;
        private MediaSource _source;
        private AdaptiveMediaSource _adaptive;
        private Action _onStopped;
        private int _stopped;
        private int _disposed;

        public Handle(MediaPlayer player, MediaSource source, AdaptiveMediaSource adaptive,
            Action onStopped) {
            _player = player;
            _source = source;
            _adaptive = adaptive;
            _onStopped = onStopped;
        }

        public bool IsStopped => Volatile.Read(ref _stopped) != 0;

        public void NotifyStopped() {
            // MediaEnded and MediaFailed may both fire; only the first one proceeds.
            if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
            if (Volatile.Read(ref _disposed) != 0) return;
            // Runs the callback off the player's event thread.
            _ = Task.Run(_onStopped);
        }

        public void Dispose() {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // Marks the handle stopped so later player events can't invoke onStopped, and
            // IsStopped reports true.
            Interlocked.Exchange(ref _stopped, 1);
            // Each step is isolated so one failure doesn't skip the rest. The player is released
            // before the sources it uses.
            try { _player.Pause(); } catch { }
            try { _player.Source = null; } catch { }
            try { _player.Dispose(); } catch { }
            try { _source.Dispose(); } catch { }
            try { _adaptive.Dispose(); } catch { }
        }
    }
}
