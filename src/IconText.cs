/*
 * Serializes icon strings with the default JavaScript encoder, and maps icon emoji that were
 * mis-decoded once or twice back to their intended text. The repair table is built once, when the
 * type is first used, and lookups return unknown strings unchanged and null as an empty string.
 * Icon sizes that arrive as any JSON token other than a string read as null.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace ZenreNo.Agent;

/// <summary>Serializes icon strings with the default JavaScript escaping.</summary>
public sealed class IconJsonConverter : JsonConverter<string>
{
    /// <summary>Reads the string value.</summary>
    public override string? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options
    ) => reader.GetString();

    /// <summary>Writes the string value.</summary>
    public override void Write(
        Utf8JsonWriter writer,
        string? value,
        JsonSerializerOptions options
    ) => writer.WriteStringValue(
        JsonEncodedText.Encode(value, JavaScriptEncoder.Default)
    );
}

/// <summary>Repairs mojibake in icon emoji strings.</summary>
internal static class IconText
{
    /// <summary>
    /// Each entry pairs a base character with the U+FE0F variation selector.
    /// </summary>
    private static readonly string[] Bases =
    [
        "⌨\uFE0F",
        "⚙\uFE0F",
        "✂\uFE0F",
        "✳\uFE0F",
    ];
    private static readonly Dictionary<string, string> Repairs = BuildRepairs();

    /// <summary>Returns canonical emoji text when a prior decode scrambled it.</summary>
    public static string Repair(string? value) =>
        value is not null && Repairs.TryGetValue(value, out var canonical)
            ? canonical
            : value ?? "";

    private static Dictionary<string, string> BuildRepairs()
    {
        var repairs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var canonical in Bases)
        {
            // Seeding with the bare first character lets scrambles of the selector-less form also
            // map to the full canonical string.
            var strings = new HashSet<string>(
                [canonical, canonical[..1]],
                StringComparer.Ordinal
            );
            // Pass 1 scrambles pass 0's output, so one base yields at most 4 then 8 strings,
            // covering text decoded wrongly once or twice.
            for (var pass = 0; pass < 2; pass++)
            {
                var next = new HashSet<string>(StringComparer.Ordinal);
                foreach (var value in strings)
                {
                    var utf8 = Encoding.UTF8.GetBytes(value);
                    // Latin1 keeps each byte's code, so the two variants differ only when a byte
                    // falls in 0x80-0x9F; otherwise the set keeps one copy.
                    next.Add(Encoding.Latin1.GetString(utf8));
                    next.Add(new string(
                        utf8.Select(b =>
                            b is >= 0x80 and <= 0x9F
                            // Bytes 0x80-0x9F as decoded by Windows-1252.
                            ? "€\x81‚ƒ„…†‡ˆ‰Š‹Œ\x8DŽ\x8F\x90‘’“”•–—˜™š›œ\x9DžŸ"[b - 0x80]
                            : (char)b
                        ).ToArray()
                    ));
                }
                // Keys from both passes are stored, and a later base producing the same key
                // overwrites the earlier mapping.
                foreach (var value in next)
                    repairs[value] = canonical;
                strings = next;
            }
        }
        return repairs;
    }
}

/// <summary>Accepts only string tokens; any other token reads as null.</summary>
public sealed class IconSizeJsonConverter : JsonConverter<string>
{
    /// <summary>Reads a string token, skipping any other token.</summary>
    public override string? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options
    )
    {
        if (reader.TokenType is JsonTokenType.String)
            return reader.GetString();
        // Skip consumes the whole value, nested arrays or objects included, so the reader ends on
        // that value's last token as a converter must.
        reader.Skip();
        return null;
    }

    /// <summary>Writes the string value.</summary>
    public override void Write(
        Utf8JsonWriter writer,
        string? value,
        JsonSerializerOptions options
    ) => writer.WriteStringValue(value);
}
