using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ZenreNo.Agent;

/// <summary>
/// What a process has actually bound, as opposed to what it was asked to bind. These differ
/// whenever the port was taken: put aider's web UI on a busy 8501 and it walks up, and every
/// link to 127.0.0.1:8501 that ever pointed at it is wrong.
/// </summary>
///
/// <remarks>
/// The question goes to the operating system: GetExtendedTcpTable on Windows, /proc/net/tcp on
/// Linux, lsof on macOS. None of those need elevation.
///
/// Every attribution here is by PID and nothing else.
/// </remarks>
internal static class ListeningPorts
{
    /// <summary>
    /// Enough to surface every port a session could have moved to. A pool worker sits on
    /// several listeners, and an app's embedded API server on more.
    /// </summary>
    internal const int DefaultMax = 8;

    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int TcpTableOwnerPidListener = 3;
    private const uint ErrorInsufficientBuffer = 122;
    private const int MibTcpStateListen = 2;
    internal const int Ipv4RowSize = 24;
    internal const int Ipv6RowSize = 56;

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size,
        [MarshalAs(UnmanagedType.Bool)] bool order, int addressFamily,
        int tableClass, uint reserved);

    // ── public ──

    internal readonly record struct Listener(IPAddress Address, int Port);

    /// <summary>Every TCP port <paramref name="pid"/> is listening on, the reachable kind only.</summary>
    public static IReadOnlyList<Listener> ForProcess(int pid, int max = DefaultMax)
    {
        // A non-positive pid or max returns an empty list without touching any OS table.
        if (pid <= 0 || max <= 0) return Array.Empty<Listener>();
        try
        {
            IEnumerable<Listener> all =
                OperatingSystem.IsWindows() ? Windows(pid) :
                OperatingSystem.IsLinux()   ? Linux(pid) :
                OperatingSystem.IsMacOS()   ? MacOs(pid) :
                Array.Empty<Listener>();

            return all
                .OrderBy(l => l.Port)                                        // the port a client dials first
                .ThenBy(l => l.Address.AddressFamily == AddressFamily.InterNetworkV6)
                .Distinct()
                .Take(max)
                .ToArray();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // An inspection that dies on one unreadable table degrades to "no listeners".
            return Array.Empty<Listener>();
        }
    }

    /// <param name="address">Plain IPv4 (MapToIPv4), never ::ffff-mapped.</param>
    private static IPAddress Plain(IPAddress address) =>
        address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    /// <summary>
    /// A wildcard bind serves loopback too, so it counts as reachable here.
    /// </summary>
    internal static bool ReachableOnLoopback(IPAddress address)
    {
        address = Plain(address);
        return IPAddress.IsLoopback(address)
            || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);
    }

    /// <summary>
    /// What to put in a *link* for a listener at <paramref name="listener"/>. Distinct from
    /// <see cref="ReachableOnLoopback"/> on purpose: a wildcard listener serves loopback, but
    /// the address it wears is "0.0.0.0", and a URL built from that is dead on Windows — so a
    /// non-loopback address becomes the loopback address of its family.
    /// </summary>
    internal static IPAddress LoopbackFor(IPAddress listener)
    {
        listener = Plain(listener);
        return IPAddress.IsLoopback(listener) ? listener
             : listener.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Loopback
             : IPAddress.Loopback;
    }

    /// <see cref="IPAddress.ToString"/> brackets nothing, so an IPv6 listener has to, or its
    /// URL is not parseable.
    internal static string UrlHost(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();

    // ── Windows: GetExtendedTcpTable ──

    private static IEnumerable<Listener> Windows(int pid) => ParseOwnerPidTable(ReadTcpTable(AfInet), false, pid)
       .Concat(ParseOwnerPidTable(ReadTcpTable(AfInet6), true, pid));

    private static byte[] ReadTcpTable(int family)
    {
        var size = 0;
        for (var attempt = 0; attempt < 4; attempt++)
        {
            // A zero buffer with size 0 is only there to learn the required size. Any result other
            // than insufficient-buffer, or a size over 16 MiB, gives an empty table.
            var rc = GetExtendedTcpTable(0, ref size, false, family, TcpTableOwnerPidListener, 0);
            if (rc != ErrorInsufficientBuffer || size <= 0 || size > 16 * 1024 * 1024)
                return Array.Empty<byte>();

            var buf = Marshal.AllocHGlobal(size);
            try
            {
                rc = GetExtendedTcpTable(buf, ref size, false, family, TcpTableOwnerPidListener, 0);
                if (rc == 0)
                {
                    var managed = new byte[size];
                    Marshal.Copy(buf, managed, 0, size);
                    return managed;
                }
                // size was updated by ref, so the next attempt allocates what the table now needs.
                // After four failed attempts the result is empty.
                if (rc != ErrorInsufficientBuffer) return Array.Empty<byte>();
                // Inserted a row between the two calls — retry with the size it asked for.
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        return Array.Empty<byte>();
    }

    /// <summary>
    /// The process a reachable listener on <paramref name="address"/>:<paramref name="port"/>
    /// belongs to, as "aider (PID 7744)". Only listening rows are considered, so an outbound
    /// connection on the same port is never named.
    /// </summary>
    public static string? ProgramOn(IPAddress address, int port)
    {
        // Only the Windows table carries an owning pid per row, so other platforms always get
        // null.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var pid = OwnerOf(ReadTcpTable(AfInet), false, address, port)
                   ?? OwnerOf(ReadTcpTable(AfInet6), true, address, port);
            if (pid is not int owner) return null;
            // If the process has exited since the table was read, this throws and the catch
            // returns null.
            using var p = Process.GetProcessById(owner);
            return $"{p.ProcessName} (PID {owner})";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    /// <summary>The owning pid from an owner-pid table, for the one endpoint asked about.</summary>
    internal static int? OwnerOf(ReadOnlySpan<byte> table, bool ipv6, IPAddress address, int port)
    {
        foreach (var (owner, localAddress, localPort) in ParseOwnerPidRows(table, ipv6))
            if (localPort == port && (localAddress.Equals(address)
                || localAddress.Equals(address.AddressFamily == AddressFamily.InterNetworkV6
                    ? IPAddress.IPv6Any : IPAddress.Any)))
                return owner;
        return null;
    }

    /// <summary>One GetExtendedTcpTable buffer, filtered to <paramref name="pid"/>'s LISTENers.</summary>
    internal static List<Listener> ParseOwnerPidTable(ReadOnlySpan<byte> table, bool ipv6, int pid) =>
        ParseOwnerPidRows(table, ipv6).Where(r => r.Pid == pid)
            .Select(r => new Listener(LoopbackFor(r.Address), r.Port)).ToList();

    private static List<(int Pid, IPAddress Address, int Port)> ParseOwnerPidRows(ReadOnlySpan<byte> table, bool ipv6)
    {
        var rows = new List<(int, IPAddress, int)>();
        if (table.Length < 4) return rows;
        var count = BitConverter.ToUInt32(table[..4]);
        var size = ipv6 ? Ipv6RowSize : Ipv4RowSize;

        // MIB_TCPROW_OWNER_PID, field for field from tcpmib.h:
        //
        //   typedef struct _MIB_TCPROW_OWNER_PID {
        //       DWORD dwState;
        //       DWORD dwLocalAddr;
        //       DWORD dwLocalPort;     // network byte order, top 16 bits zero
        //       ...remote...
        //       DWORD dwOwningPid;
        //   };
        //
        // and _MIB_TCP6ROW_OWNER_PID puts the local address in ucLocalAddr[16] first, the
        // scope id after it, then the port, the remote endpoint, the state and the pid.
        // Only MIB_TCP_STATE_LISTEN rows are kept.
        (int StateOff, int AddrOff, int AddrLen, int PortOff, int PidOff) layout = ipv6
            ? (48, 0, 16, 20, 52)
            : (0, 4, 4, 8, 20);

        // count comes from the buffer and is not trusted. The loop uses a long so i * size cannot
        // overflow, and the bounds check stops at the end of the buffer.
        for (long i = 0; i < count; i++)
        {
            // The 4 skips the dwNumEntries header, so with IPv4 rows, row 2 starts at 4 + 2 * 24 =
            // 52.
            var offset = 4L + i * size;
            if (offset + size > table.Length) break;
            ReadOnlySpan<byte> row = table.Slice((int)offset, size);
            if (BitConverter.ToInt32(row[layout.StateOff..]) != MibTcpStateListen) continue;
            IPAddress address = new(row.Slice(layout.AddrOff, layout.AddrLen));
            if (!ReachableOnLoopback(address)) continue;            // 127.0.0.1 / ::1 / any
            // dwLocalPort holds the port in network byte order in its first two bytes, so it is
            // read big-endian: bytes 0x21 0x35 give (0x21 << 8) | 0x35 = 8501.
            var port = (row[layout.PortOff] << 8) | row[layout.PortOff + 1];
            if (port is <= 0 or > 65535) continue;
            rows.Add((BitConverter.ToInt32(row[layout.PidOff..]), Plain(address), port));
        }
        return rows;
    }

    // ── Linux: /proc ──

    private static IEnumerable<Listener> Linux(int pid)
    {
        // Socket inodes this pid holds open. Everything else in /proc/net/tcp is some
        // other process on the box.
        var inodes = new HashSet<string>(StringComparer.Ordinal);
        // If the process is gone or its fd directory cannot be read, the exception reaches
        // ForProcess, which returns no listeners.
        foreach (var fd in Directory.EnumerateFileSystemEntries($"/proc/{pid}/fd"))
        {
            string? target;
            // An fd can close between enumeration and readlink, so that entry is skipped.
            try { target = new FileInfo(fd).LinkTarget; }        // readlink, no open()
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            if (target is not null && target.StartsWith("socket:[", StringComparison.Ordinal) && target.EndsWith(']'))
                inodes.Add(target["socket:[".Length..^1]);
        }
        // A process with no sockets cannot own any row, so neither table is read.
        if (inodes.Count == 0) return Array.Empty<Listener>();

        var rows = new List<Listener>();
        foreach (var table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
        {
            string text;
            // A missing tcp6 file throws an IOException and is skipped.
            try { text = File.ReadAllText(table); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            rows.AddRange(ParseProcNetTcp(text, inodes));
        }
        return rows;
    }

    /// <summary>
    /// <c>/proc/net/tcp</c>, already narrowed to one process's socket inodes. Field indices
    /// follow proc(5): 1 local_address, 3 st (0A = TCP_LISTEN), 9 inode.
    ///
    /// <para>IPv4 rows encode the address as four bytes of the <c>__be32</c> read as a
    /// host-order <c>unsigned int</c> (<c>%08X</c> of it) — least significant byte first on
    /// x86. IPv6 rows print <c>in6_addr.s6_addr32[]</c> raw, each word byte-swapped
    /// relative to those four. Both are reassembled to the sin_addr order.</para>
    /// </summary>
    internal static List<Listener> ParseProcNetTcp(string text, IReadOnlySet<string> inodes)
    {
        var rows = new List<Listener>();
        foreach (var line in text.Split('\n'))
        {
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only data rows have a slot field ending in ':', which drops the header line.
            if (f.Length < 10 || !f[0].EndsWith(':') || f[3] != "0A" || !inodes.Contains(f[9])) continue;
            var local = f[1].Split(':');
            if (local.Length != 2) continue;
            var address = ProcAddress(local[0]);
            if (address is null || !ReachableOnLoopback(address)) continue;
            // The port is hex, so "2135" becomes 8501.
            if (!int.TryParse(local[1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var port)
                || port is <= 0 or > 65535) continue;
            rows.Add(new Listener(LoopbackFor(address), port));
        }
        return rows;
    }

    /// <summary>
    /// Kernel text → <see cref="IPAddress"/>, rebuilt as the on-the-wire bytes. An 8-hex word
    /// is one <c>__be32</c> read as host <c>u32</c> (IPv4, low byte first on x86); a 32-hex
    /// text is <c>in6_addr.s6_addr32[]</c> printed raw, so each of its four words is reversed.
    /// </summary>
    private static IPAddress? ProcAddress(string hex)
    {
        // Any length other than 8 (IPv4) or 32 (IPv6) is rejected.
        if (hex.Length is not (8 or 32)) return null;
        var bytes = new byte[hex.Length / 2];
        for (var word = 0; word < hex.Length / 8; word++)
            for (var b = 0; b < 4; b++)
            {
                // Each 8-hex word is read back to front, two characters per byte. For "0100007F",
                // b = 0 takes "7F", then "00", "00", "01", giving 127.0.0.1. A 32-hex address
                // repeats this for each of its four words.
                if (!byte.TryParse(hex.AsSpan(word * 8 + (3 - b) * 2, 2), NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out var part)) return null;
                bytes[word * 4 + b] = part;
            }
        return new IPAddress(bytes);
    }

    // ── macOS: lsof ──

    private static IEnumerable<Listener> MacOs(int pid)
    {
        // If lsof is not found by name, the standard /usr/sbin path is tried.
        var lsof = ToolProcess.Find("lsof")
            ?? (File.Exists("/usr/sbin/lsof") ? "/usr/sbin/lsof" : null);
        if (lsof is null) return Array.Empty<Listener>();
        var start = new ProcessStartInfo(lsof);
        foreach (var a in new[] { "-nP", "-a", "-p", pid.ToString(CultureInfo.InvariantCulture),
            "-iTCP", "-sTCP:LISTEN", "-Ftn" })
            start.ArgumentList.Add(a);
        // -Ftn is field output; -nP keeps hosts and ports numeric.
        var r = ToolProcess.RunAsync(start, TimeSpan.FromSeconds(2), CancellationToken.None)
                           .GetAwaiter().GetResult();
        return ParseLsofNames(r.Output);
    }

    /// <summary>
    /// Field output: <c>p</c>id, <c>f</c>d, <c>t</c>ype, then one <c>n</c>ame per socket.
    /// The type set on <c>t</c> applies to the names after it, until a new <c>f</c> or
    /// <c>p</c> resets it; a wildcard name of type "IPv6" links to ::1, any other to 127.0.0.1.
    /// </summary>
    internal static List<Listener> ParseLsofNames(string output)
    {
        var rows = new List<Listener>();
        string? family = null;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0) continue;
            switch (line[0])
            {
                // The family text after 't' (for example "IPv6") holds until the next f or p line.
                case 't': if (line.Length > 1) family = line[1..]; continue;
                case 'f' or 'p': family = null; continue;      // a new fd/process resets the family
                case 'n': break;
                default: continue;
            }
            var name = line[1..];
            // The last colon is used because IPv6 hosts contain colons: "[::1]:8501" splits into
            // "[::1]" and "8501".
            var colon = name.LastIndexOf(':');
            // A name containing "->" is a connection, not a listener. A colon at position 0 means
            // an empty host.
            if (colon <= 0 || name.Contains("->", StringComparison.Ordinal)) continue;
            var host = name[..colon].Trim('[', ']');
            IPAddress? address =
                host == "*" ? family == "IPv6" ? IPAddress.IPv6Loopback : IPAddress.Loopback :
                host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ? IPAddress.Loopback :
                IPAddress.TryParse(host, out var a) && ReachableOnLoopback(a) ? LoopbackFor(a) : null;
            if (address is null) continue;
            // NumberStyles.None rejects signs and spaces, so a "*" port is dropped.
            if (!int.TryParse(name[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port)
                || port is <= 0 or > 65535)
                continue;
            rows.Add(new Listener(address, port));
        }
        return rows;
    }
}
