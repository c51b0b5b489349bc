using System.Buffers.Binary;
using System.Text;

namespace ZenreNo.Agent;

/// <summary>
/// Audio from the phone, as scrcpy streams it: raw 48 kHz stereo 16-bit PCM.
/// The microphone sources are listed in priority order.
/// </summary>
public static class ScrcpyAudio
{
    public const string Version = "5.0.1";
    public const string ServerSha256 = "764eb6f79811d5211fe9df341120882ba9994c7a61b897d7bf3fb662e53bc536";
    public const string RemotePath = "/data/local/tmp/zenreno-mic.jar";
    public const uint CodecRaw = 0x00726177;
    public const int DeviceNameLength = 64;
    public const int MetaLength = DeviceNameLength + 4;
    public const int HeaderLength = 12;
    public const int MaxPacket = 1 << 20;
    public const int SampleRate = 48000;
    public const int Channels = 2;
    public const int BytesPerFrame = Channels * 2;
    /// <summary>
    /// 48000 frames a second × 4 bytes a frame / 1000 = 192 bytes per millisecond; the buffer's
    /// millisecond settings are multiplied by this.
    /// </summary>
    public const int BytesPerMs = SampleRate * BytesPerFrame / 1000;
    public static readonly string[] MicSources =
        ["mic-camcorder", "mic", "mic-unprocessed", "mic-voice-recognition", "mic-voice-communication", "voice-performance"];

    public readonly record struct PacketHeader(long Pts, bool Config, int Length);

    /// <summary>
    /// Uses the same eight-digit hex form as ServerCommand, so this socket name matches the scid
    /// the server was started with.
    /// </summary>
    public static string SocketName(int scid) => $"scrcpy_{scid:x8}";

    public static string ServerCommand(int scid, string source)
    {
        if (scid < 0) throw new ArgumentOutOfRangeException(nameof(scid));
        // Only names from MicSources are ever put into the shell command line.
        if (!MicSources.Contains(source)) throw new ArgumentException("unknown audio source", nameof(source));
        return
            $"CLASSPATH={RemotePath} app_process / com.genymobile.scrcpy.Server {Version} " +
            $"scid={scid:x8} log_level=info" +
            $" video=false control=false audio=true audio_source={source} audio_codec=raw" +
            $" tunnel_forward=true cleanup=false power_on=false";
    }

    public static (string Device, uint Codec) ParseMeta(ReadOnlySpan<byte> meta)
    {
        // The meta is a 64-byte device name, NUL-padded, then a 4-byte big-endian codec id: 68
        // bytes in all. A name with no NUL fills the whole field.
        if (meta.Length < MetaLength) throw new ArgumentException("short meta", nameof(meta));
        var nameField = meta[..DeviceNameLength];
        var end = nameField.IndexOf((byte)0);
        var name = Encoding.UTF8.GetString(end < 0 ? nameField : nameField[..end]);
        return (name, BinaryPrimitives.ReadUInt32BigEndian(meta[DeviceNameLength..]));
    }

    /// <summary>
    /// Null means the stream is raw PCM and usable; any text is a reason to stop.
    /// </summary>
    public static string? CodecProblem(uint codec) => codec switch
    {
        0 => "the phone could not capture audio (Android 11 or later is needed, or the source is busy)",
        1 => "the phone's scrcpy server reported a configuration error",
        CodecRaw => null,
        _ => $"unexpected codec 0x{codec:x8}",
    };

    public static PacketHeader ParseHeader(ReadOnlySpan<byte> header)
    {
        if (header.Length < HeaderLength) throw new ArgumentException("short header", nameof(header));
        var ptsAndFlags = BinaryPrimitives.ReadInt64BigEndian(header);
        var length = BinaryPrimitives.ReadUInt32BigEndian(header[8..]);
        // The cap is checked before the cast below, so Length can never come out negative.
        if (length > MaxPacket) throw new InvalidDataException($"packet of {length} bytes");
        // Bit 63 marks a config packet; only the low 61 bits are kept as the timestamp, so flag
        // bits never reach Pts.
        var config = (ptsAndFlags & long.MinValue) != 0;
        return new PacketHeader(ptsAndFlags & ((1L << 61) - 1), config, (int)length);
    }
}

/// The bridge stopped before the first frame because this phone's scrcpy server will not
/// speak the raw audio codec; retrying is pointless.
public sealed class PhoneMicUnsupportedException(string message) : Exception(message);
