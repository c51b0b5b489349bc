using System.Text.Json;
using Microsoft.AspNetCore.Http;

public partial class Program
{
    /// <summary>The console's route handlers (Program.Handlers.cs), one instance for every route.</summary>
    private static readonly Handlers ConsoleEndpoints = new();

    private static readonly JsonSerializerOptions SseJson = new(JsonSerializerDefaults.Web);

    public static void Main(string[] args) => Run(args);

    /// <summary>Writes one Server-Sent Event: its name, then its data as one line of JSON.</summary>
    private static async Task Sse(HttpContext ctx, string name, object data)
    {
        await ctx.Response.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(data, SseJson)}\n\n", ctx.RequestAborted);
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
    }
}
