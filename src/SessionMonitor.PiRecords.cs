/*
 * Declares SessionMonitor's nested Pi record types: a record head and a tool paired with its
 * sessions root.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
namespace ZenreNo.Agent;

public sealed partial class SessionMonitor : BackgroundService
{
    private sealed partial record PiDetails;

    private sealed record PiRecordHead(string Type, string? Role, long? Timestamp);

    /// <summary>
    /// As a record struct, two sources with equal Tool and SessionsRoot compare equal.
    /// </summary>
    internal readonly record struct PiSource(string Tool, string SessionsRoot);
}
