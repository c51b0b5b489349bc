using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ZenreNo.Agent;

public static class AppPaths
{
    public const string AppName = "ZenreNo";
    private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    private static string Home =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
    private static string Xdg(string variable, string fallback) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } v ? v : Path.Combine(Home, fallback);

    /// <summary>
    /// These paths are computed once, when the type is first used, so later environment changes
    /// don't affect them.
    /// </summary>
    public static readonly string ConfigDir = Path.Combine(
        OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) :
        OperatingSystem.IsMacOS() ? Path.Combine(Home, "Library", "Application Support") :
        Xdg("XDG_CONFIG_HOME", ".config"), "ZenreNo");
    public static readonly string LocalDir = Path.Combine(
        OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) :
        OperatingSystem.IsMacOS() ? Path.Combine(Home, "Library", "Application Support") :
        Xdg("XDG_DATA_HOME", Path.Combine(".local", "share")), "ZenreNo");
    public static readonly string ConfigPath = Path.Combine(ConfigDir, "config.json");
    public static readonly string LogPath = Path.Combine(LocalDir, "agent.log");
    public static readonly string InstallDir = Path.Combine(LocalDir, "app");
    public static readonly string StartupShortcut = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Startup), "ZenreNo.lnk");

    /// Writes the donor config's ignored device serials to a new file, one per line. A config
    /// that doesn't exist counts as an empty list. Returns false if the file can't be written or
    /// the donor's config exists but can't be read.
    internal static bool TryWriteIgnoredUsb(string outputPath, string? configPath = null)
    {
        try
        {
            string[] serials;
            try
            {
                // A file that contains only JSON null is treated as unreadable, so the method
                // returns false.
                var donor = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(configPath ?? ConfigPath), ConfigStore.ReadOpts)
                            ?? throw new JsonException();
                serials = donor.IgnoredDeviceSerials ?? Array.Empty<string>();
            }
            catch (IOException e) when (e is FileNotFoundException or DirectoryNotFoundException) { serials = Array.Empty<string>(); }
            // CreateNew never overwrites: if the output already exists, the method returns false.
            using var w = new StreamWriter(new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write));
            // Serials are trimmed. Blank ones, ones with inner whitespace and exact duplicates are
            // dropped, so each line holds one whole serial.
            foreach (var s in serials.Select(s => s?.Trim()).OfType<string>()
                         .Where(s => s.Length > 0 && !s.Any(char.IsWhiteSpace)).Distinct(StringComparer.Ordinal))
                w.WriteLine(s);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { return false; }
    }

    public static string Os => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
    public static string Rid => (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-" +
        (RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64");
    public static string Version =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// First run: write a default config so the user has something to edit.
    public static void EnsureConfig()
    {
        // An existing config is never overwritten.
        if (File.Exists(ConfigPath)) return;
        Directory.CreateDirectory(ConfigDir);
        // Platform-specific: the examples use that OS's own names.
        var name = OperatingSystem.IsMacOS() ? "config.default.macos.json" :
            OperatingSystem.IsLinux() ? "config.default.linux.json" : "config.default.json";
        // The named resource must be embedded in the assembly.
        using var src = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)!;
        using var dst = CreatePrivate(ConfigPath);
        src.CopyTo(dst);
    }

    /// Restricts the agent's config/log files to their owner (existing or new).
    public static void RestrictConfig(string configPath)
    {
        RestrictToOwner(configPath);
        // The backup copy next to the config is restricted too, if it exists.
        RestrictToOwner(configPath + ".bak");
    }

    /// Creates a file readable and writable by its owner only. The mode is given at creation, so
    /// there is no instant in which secrets can flow into a file other users can read.
    public static FileStream CreatePrivate(string path)
    {
        if (OperatingSystem.IsWindows())
            return new FileStream(path, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None });
        // The mode applies only to a new file, so an existing one is removed first.
        File.Delete(path);
        return new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None, UnixCreateMode = OwnerOnly,
        });
    }

    /// Copies a file for the agent itself to read, with a mode that restricts it afterwards.
    public static void CopyPrivate(string source, string destination)
    {
        using var src = File.OpenRead(source);
        using var dst = CreatePrivate(destination);
        src.CopyTo(dst);
    }

    public static void WriteAllTextPrivate(string path, string text)
    {
        using var f = CreatePrivate(path);
        using var w = new StreamWriter(f, new UTF8Encoding(false));
        w.Write(text);
    }

    /// Tightens an existing file's mode where the OS supports it (no-op on Windows).
    public static void RestrictToOwner(string path)
    {
        // A missing file is left alone.
        if (OperatingSystem.IsWindows() || !File.Exists(path)) return;
        try
        {
            var mode = File.GetUnixFileMode(path);
            // The mode is written only when it differs. For example, 0644 becomes 0600.
            if (mode != OwnerOnly) File.SetUnixFileMode(path, OwnerOnly);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public static Stream? Resource(string name) => Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

    /// A neutral working directory: the system's temporary folder.
    public static string NeutralCwd => Path.GetTempPath();
}
