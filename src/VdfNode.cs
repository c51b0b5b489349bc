/*
 * Reads KeyValues text into a tree whose nodes hold either a string Value or case-insensitive
 * named children. Parse scans once with a stack of open blocks and a pending key: a token becomes
 * the key, then the next token stores a leaf under it, or a '{' attaches and enters a child block.
 */
using System.Globalization;
using System.Text;

namespace ZenreNo.Agent;

/// <summary>
/// A minimal reader for Valve's "KeyValues" text format (Steam's appmanifest files)
/// — enough for the few keys the Steam widget needs, without pulling in a dependency.
/// </summary>
public sealed class VdfNode
{
    private static readonly IReadOnlyDictionary<string, VdfNode> NoChildren =
        new Dictionary<string, VdfNode>();

    /// <summary>
    /// Created on first Set, so leaf nodes carry no dictionary and Children falls back to the
    /// shared empty one.
    /// </summary>
    private Dictionary<string, VdfNode>? _children;
    public string? Value { get; init; }
    public IReadOnlyDictionary<string, VdfNode> Children => _children ?? NoChildren;

    public VdfNode? this[string key] =>
        _children is not null && _children.TryGetValue(key, out var node) ? node : null;

    public string? Str(string key) => this[key]?.Value;

    /// <summary>
    /// Missing or non-numeric values read as 0; with "appid" "440", Long("appid") is 440.
    /// </summary>
    public long Long(string key) =>
        long.TryParse(Str(key), NumberStyles.Integer, CultureInfo.InvariantCulture,
            out var value) ? value : 0;

    /// <summary>
    /// A repeated key overwrites the earlier entry, and keys differing only in case collide.
    /// </summary>
    private void Set(string key, VdfNode node) =>
        (_children ??= new(StringComparer.OrdinalIgnoreCase))[key] = node;

    public static VdfNode Parse(string text) => Parse(text, out _);

    /// <summary>Parse; <paramref name="complete"/> is false when braces/quotes didn't balance.</summary>
    public static VdfNode Parse(string text, out bool complete)
    {
        complete = true;
        var root = new VdfNode();
        var stack = new Stack<VdfNode>();
        stack.Push(root);
        string? pendingKey = null;
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
            {
                while (i < text.Length && text[i] != '\n') i++;
                continue;
            }
            if (c == '{')
            {
                i++;
                var node = new VdfNode();
                // A '{' with no key before it is still entered, but that block is attached to
                // nothing, so its contents are dropped.
                if (pendingKey is not null)
                {
                    stack.Peek().Set(pendingKey, node);
                    pendingKey = null;
                }
                else complete = false;
                stack.Push(node);
                continue;
            }
            if (c == '}')
            {
                i++;
                // A stray '}' at top level is ignored rather than popping the root.
                if (stack.Count > 1) stack.Pop();
                else complete = false;
                if (pendingKey is not null) complete = false;      // key without value
                pendingKey = null;
                continue;
            }
            string token;
            if (c == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < text.Length && text[i] != '"')
                {
                    if (text[i] == '\\' && i + 1 < text.Length)
                    {
                        // \n and \t are translated; any other escaped character, such as a quote
                        // or backslash, is kept as itself.
                        sb.Append(text[i + 1] switch { 'n' => '\n', 't' => '\t', var ch => ch });
                        i += 2;
                    }
                    else sb.Append(text[i++]);
                }
                // An unterminated quote ends parsing and discards the partial token.
                if (i >= text.Length) { complete = false; break; }
                i++;
                token = sb.ToString();
            }
            else
            {
                var start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i])
                    && text[i] is not ('"' or '{' or '}')) i++;
                token = text[start..i];
                // Bracketed tokens are skipped without becoming a key or value, so the pairing of
                // neighboring tokens is unaffected.
                if (token.StartsWith('[') && token.EndsWith(']')) continue;  // conditional
            }
            if (pendingKey is null) pendingKey = token;
            else
            {
                stack.Peek().Set(pendingKey, new VdfNode { Value = token });
                pendingKey = null;
            }
        }
        if (stack.Count > 1 || pendingKey is not null) complete = false;  // EOF inside a block or dangling key
        return root;
    }
}
