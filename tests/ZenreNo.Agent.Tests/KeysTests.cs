/*
 * These integration tests drive a real X display, checking that typed dictation, app-console key
 * profiles and trackpad WebSocket gestures reach the window in front. An xterm started through
 * Start reads one line into a file in a per-test temp directory, and Read polls that file for the
 * result. The trackpad test instead listens to xev's output for button events. Every process the
 * tests start is recorded, and Dispose kills it and deletes the directory.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using ZenreNo.Agent;

namespace ZenreNo.Agent.Tests;

// Needs an X server (DISPLAY, e.g. Xvfb) with xdotool, xterm and xev (x11-utils); .ci/run starts it.
// One test at a time: they share the keyboard focus and the pointer.
[Collection("X display")]
public sealed class KeysTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own directory, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zenreno-keys-").FullName;
    private readonly List<Process> _started = [];

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. An InvalidOperationException is swallowed so
        // that the remaining processes are still disposed and the directory is still deleted.
        foreach (var p in _started) { try { p.Kill(true); p.WaitForExit(5000); } catch (InvalidOperationException) { } p.Dispose(); }
        Directory.Delete(_dir, true);
    }

    private Process Start(string tool, params string[] args)
    {
        // Output is redirected so the children's output stays out of the test run, except where a
        // test reads it itself.
        var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        _started.Add(p);
        return p;
    }

    /// <summary>
    /// A null result from Sh.RunWithTimeout becomes an exception, so a failing xdotool step stops
    /// the test at that step.
    /// </summary>
    private static string X(params string[] args) => Sh.RunWithTimeout(10_000, "xdotool", args)?.Trim()
        ?? throw new InvalidOperationException("xdotool " + string.Join(' ', args) + " failed");

    // An xterm in front that writes the first line typed into it to a file.
    private string FocusedXterm()
    {
        var line = Path.Combine(_dir, "line");
        // The line is written to a .tmp file and then renamed, so Read never sees a half-written
        // file. printf %s leaves out the trailing newline, so the file holds exactly the typed
        // text.
        var term = Start("xterm", "-e", "sh", "-c", $"read l; printf %s \"$l\" > {line}.tmp; mv {line}.tmp {line}");
        // --sync waits until the window exists, and only the first of possibly several matching
        // windows is used.
        var window = X("search", "--sync", "--onlyvisible", "--pid", term.Id.ToString()).Split('\n')[0];
        X("windowfocus", "--sync", window);
        return line;
    }

    private static async Task<string> Read(string file)
    {
        // Polls every 100 ms for up to about 10 s until the file is non-empty. If the file never
        // appears, ReadAllText throws and the test fails.
        for (var i = 0; i < 100 && (File.Exists(file) ? File.ReadAllText(file) : "") == ""; i++) await Task.Delay(100);
        return File.ReadAllText(file);
    }

    private ConfigStore Config(string widgets, string console = "[]")
    {
        var path = Path.Combine(_dir, "config.json");
        // The $$ raw string keeps single braces as literal JSON while {{...}} interpolates, so
        // widget "d" on page "p" is addressed as "p/d".
        File.WriteAllText(path, $$"""
            {"pages": [{"id": "p", "enabled": true, "widgets": {{widgets}} }], "console": {"profiles": {{console}} } }
            """);
        return new ConfigStore(path);
    }

    [Fact]
    public async Task Dictation_types_the_text_and_enter_into_the_app_in_front()
    {
        var line = FocusedXterm();
        var dictation = new Dictation(Config("""[{"id": "d", "type": "dictate", "options": {"control": true, "enter": true}}]"""),
            NullLogger<Dictation>.Instance);
        // Success is status 200 with a null error. The tab in the input is expected to arrive as a
        // space.
        Assert.Equal((200, (string?)null), await dictation.TypeAsync("phone", "p/d", "hello,\tworld", CancellationToken.None));
        Assert.Equal("hello, world", await Read(line));
    }

    [Fact]
    public async Task The_app_console_finds_the_app_in_front_and_sends_its_profiles_keys()
    {
        var line = FocusedXterm();
        var console = new AppConsole(Config("""[{"id": "c", "type": "app-console", "options": {"control": true}}]""",
            """[{"id": "term", "label": "Terminal", "apps": "xterm", "keys": [{"label": "Say hi", "keys": "h i shift+1 enter"}]}]"""),
            NullLogger<AppConsole>.Instance) { Supported = true };
        var (status, body) = console.State("phone", "p/c");
        Assert.Equal(200, status);
        Assert.Contains("\"Id\":\"term\"", JsonSerializer.Serialize(body));
        // "k0" selects the profile's first key entry. "h i shift+1 enter" must produce "hi!" in
        // the xterm, and "k1" does not exist, so it gets 404.
        Assert.Equal((200, (string?)null), await console.Act("phone", "p/c", "term", "k0", 1, CancellationToken.None));
        Assert.Equal("hi!", await Read(line));
        Assert.Equal(404, (await console.Act("phone", "p/c", "term", "k1", 1, CancellationToken.None)).Status);
    }

    [Fact]
    public async Task The_trackpad_socket_moves_clicks_and_scrolls_the_pointer()
    {
        // xev's window covers 0..400 on both axes, so the pointer at (100, 100) is inside it and
        // it reports the clicks.
        var xev = Start("xev", "-event", "button", "-geometry", "400x400+0+0");
        // xev names no pid on its window, so it is found by its title.
        X("search", "--sync", "--onlyvisible", "--name", "^Event Tester$");
        var events = new StringBuilder();
        // Output lines arrive on another thread, so the buffer is locked on every write and read.
        xev.OutputDataReceived += (_, e) => { lock (events) events.AppendLine(e.Data); };
        xev.BeginOutputReadLine();
        // This is the starting point for the move: (100, 100) plus dx 30 and dy -20 gives the
        // x:130 y:80 asserted below.
        X("mousemove", "--sync", "100", "100");

        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port, and app.Urls reports the one actually bound.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        app.UseWebSockets();
        app.Map("/api/trackpad", TrackpadHandler.HandleEndpoint);
        await app.StartAsync();
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(app.Urls.First().Replace("http", "ws") + "/api/trackpad"), CancellationToken.None);
        Task Send(string json) => ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

        await Send("""{"t": "move", "dx": 30, "dy": -20}""");
        // The invalid message sits between valid gestures, so the later click and scroll show that
        // the handler keeps the connection going after it.
        await Send("not a gesture");
        await Send("""{"t": "click", "b": "right"}""");
        await Send("""{"t": "scroll", "dy": 2}""");
        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);

        string seen = "";
        // Waits up to about 5 s for button 5, the X scroll-down button, because the scroll is the
        // last gesture sent. Right click appears as button 3.
        for (var i = 0; i < 50 && !seen.Contains("button 5"); i++) { await Task.Delay(100); lock (events) seen = events.ToString(); }
        Assert.Contains("x:130 y:80", X("getmouselocation"));
        Assert.Contains("button 3", seen);
        Assert.Contains("button 5", seen);
    }
}
