using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenreNo.Agent;

// Reads CPU and GPU temperatures from an Apple Silicon Mac's SMC, by talking to the
// AppleSMC kernel service through its 80-byte `SMCKeyData` struct protocol (selector 2).
// Where the SMC refuses the user client, nothing is reported - the dashboard shows no
// temperature instead of a wrong one. On anything but arm64 macOS Open() returns null.
internal sealed class AppleSmc : IDisposable
{
    /// <summary>
    /// Zero means no open connection; Call then returns null, so every read fails without reaching
    /// IOKit.
    /// </summary>
    private uint _conn;
    private const string IOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";

    [DllImport(IOKit)]
    private static extern nint IOServiceMatching(string name);
    [DllImport(IOKit)]
    private static extern uint IOServiceGetMatchingService(uint mainPort, nint matching);
    [DllImport(IOKit)]
    private static extern int IOServiceOpen(uint service, uint owningTask, uint type, out uint connect);
    [DllImport(IOKit)]
    private static extern int IOServiceClose(uint connect);
    [DllImport(IOKit)]
    private static extern int IOObjectRelease(uint obj);
    [DllImport(IOKit)]
    private static extern int IOConnectCallStructMethod(
        uint connection, uint selector, byte[] input, nuint inputSize, byte[] output, ref nuint outputSize);
    [DllImport("/usr/lib/libSystem.dylib")]
    private static extern uint mach_task_self();

    /// <summary>
    /// Struct layout used below: key at 0, data size at 28, data type at 32, result byte at 40,
    /// command at 42, index at 44, value bytes from 48 to the end (32 bytes).
    /// </summary>
    private const int StructSize = 80;
    private const uint HandleYpcEvent = 2;
    private const byte CmdReadKey = 5;      // kSMCReadKey
    private const byte CmdReadIndex = 8;    // kSMCGetKeyFromIndex
    private const byte CmdReadKeyInfo = 9;  // kSMCGetKeyInfo
    private const uint FloatType = 0x666C7420; // 'flt '
    private const int MaxKeys = 4096;  // sanity cap if the SMC's advertised length is ever nonsense

    private readonly List<uint> _cpuKeys = [], _gpuKeys = [];

    private AppleSmc(uint conn) { _conn = conn; }

    public static AppleSmc? Open()
    {
        // Only arm64 macOS is supported.
        if (!OperatingSystem.IsMacOS() || RuntimeInformation.ProcessArchitecture != Architecture.Arm64)
            return null;
        var service = IOServiceGetMatchingService(0, IOServiceMatching("AppleSMC"));
        if (service == 0) return null;
        try
        {
            // A zero connection handle counts as failure even when the call returns success.
            if (IOServiceOpen(service, mach_task_self(), 0, out var conn) != 0 || conn == 0)
                return null;
            var smc = new AppleSmc(conn);
            // Without a single usable temperature key the connection is closed again and no
            // instance is handed out.
            if (!smc.FindKeys()) { smc.Dispose(); return null; }
            return smc;
        }
        finally { IOObjectRelease(service); }
    }

    // (cpu °C, gpu °C) - the mean of the working readings, null where a whole side has
    // nothing. Throws when the SMC answers no temperature key at all.
    public (double? Cpu, double? Gpu) Read()
    {
        var cpu = _cpuKeys.Select(ReadFloat).ToList();
        var gpu = _gpuKeys.Select(ReadFloat).ToList();
        // FindKeys guarantees at least one key, so this throws only when every known key failed
        // this time.
        if (cpu.Concat(gpu).All(v => v is null))
            throw new IOException("the SMC answered no temperature key");
        return (Average(cpu), Average(gpu));
    }

    // CPU side: the `Tp..`, `Te..` and `Ts..` keys (except `Ts.P`); GPU side: the `Tg..` keys.
    internal static bool IsCpuKey(string key) => key.Length == 4 &&
        (key.StartsWith("Tp", StringComparison.Ordinal) || key.StartsWith("Te", StringComparison.Ordinal) ||
         (key.StartsWith("Ts", StringComparison.Ordinal) && key[3] != 'P'));
    internal static bool IsGpuKey(string key) =>
        key.Length == 4 && key.StartsWith("Tg", StringComparison.Ordinal);

    // Mean over the working sensors, an unpowered (0 °C) or absurd (corrupt read) one
    // dropped. Null = no usable sensor, which reads as "not available" (nothing known),
    // never as a real 0 °C.
    internal static double? Average(IEnumerable<double?> values)
    {
        // Only readings in (10, 150] count. For 45.2, 0 and 51.0 the 0 is dropped and the mean is
        // 48.1.
        var vs = values.OfType<double>().Where(v => double.IsFinite(v) && v > 10 && v <= 150).ToList();
        // Math.Round rounds a midpoint to the even digit.
        return vs.Count == 0 ? null : Math.Round(vs.Average(), 1);
    }

    /// <summary>
    /// The first character lands in the top byte. Fewer than 4 ASCII bytes throws; bytes after the
    /// fourth are ignored.
    /// </summary>
    internal static uint FourCc(string key) => BinaryPrimitives.ReadUInt32BigEndian(Encoding.ASCII.GetBytes(key));
    internal static string KeyName(uint key)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, key);
        return Encoding.ASCII.GetString(b);
    }

    // Walks the SMC's keyspace by index, up to its own advertised count (the `#KEY`
    // value), and keeps the CPU and GPU temperature keys that read as floats.
    private bool FindKeys()
    {
        // `#KEY` holds its count big-endian, unlike the little-endian struct fields. An unreadable
        // count leaves 0, so no key is found and Open returns null.
        var count = ReadRaw(FourCc("#KEY"), out var b) && b.Length == 4
            ? BinaryPrimitives.ReadUInt32BigEndian(b) : 0;
        for (uint i = 0; i < Math.Min(count, MaxKeys); i++)
        {
            var input = new byte[StructSize];
            input[42] = CmdReadIndex;
            BinaryPrimitives.WriteUInt32LittleEndian(input.AsSpan(44), i);
            var output = Call(input);
            // One failing index is skipped rather than ending the walk.
            if (output is null) continue;
            // The key comes back in the struct's own byte order, so it can be passed to ReadRaw
            // unchanged.
            var key = BinaryPrimitives.ReadUInt32LittleEndian(output);
            var name = KeyName(key);
            var cpu = IsCpuKey(name);
            if (!cpu && !IsGpuKey(name)) continue;
            // Only keys that actually answer with a float reading.
            if (ReadFloat(key) is not null)
                (cpu ? _cpuKeys : _gpuKeys).Add(key);
        }
        return _cpuKeys.Count > 0 || _gpuKeys.Count > 0;
    }

    private double? ReadFloat(uint key)
    {
        // Only 'flt ' keys with a 4-byte value are read.
        if (!ReadRaw(key, out var b, FloatType) || b.Length != 4) return null;
        // The 4 value bytes are taken as a little-endian float.
        return BinaryPrimitives.ReadSingleLittleEndian(b);
    }

    // The universal `SMCKeyData` round trip; false when the key is unknown, the SMC
    // refuses, or the key's type is not the requested one.
    private bool ReadRaw(uint key, out byte[] data, uint? type = null)
    {
        data = [];
        var input = new byte[StructSize];
        BinaryPrimitives.WriteUInt32LittleEndian(input, key);
        input[42] = CmdReadKeyInfo;
        var info = Call(input);
        // A nonzero result byte means the SMC rejected the key.
        if (info is null || info[40] != 0) return false;  // kSMCKeyNotFound
        var size = BinaryPrimitives.ReadUInt32LittleEndian(info.AsSpan(28));
        var dataType = BinaryPrimitives.ReadUInt32LittleEndian(info.AsSpan(32));
        // More than 32 bytes would not fit the value area at offset 48 of the 80-byte struct.
        if (size == 0 || size > 32 || (type is { } wanted && dataType != wanted)) return false;
        input[42] = CmdReadKey;
        // The read reuses the info request: the key stays at offset 0 and only the command and
        // size change.
        BinaryPrimitives.WriteUInt32LittleEndian(input.AsSpan(28), size);
        var output = Call(input);
        if (output is null || output[40] != 0) return false;
        data = output.AsSpan(48, (int)size).ToArray();
        return true;
    }

    private byte[]? Call(byte[] input)
    {
        var output = new byte[StructSize];
        nuint outSize = StructSize;
        return _conn != 0 && IOConnectCallStructMethod(
            _conn, HandleYpcEvent, input, StructSize, output, ref outSize) == 0 ? output : null;
    }

    public void Dispose()
    {
        // Dispose can run more than once; the zeroed handle is closed only once.
        if (_conn != 0) IOServiceClose(_conn);
        _conn = 0;
    }
}
