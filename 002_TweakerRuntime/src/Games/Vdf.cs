/*
 * Parses Valve KeyValues text into a tree of Vdf nodes, each holding an ordered list of key/value
 * pairs whose values are either strings or nested nodes. Parse drives a recursive descent:
 * ParseBlock reads key/value token pairs and recurses on "{", while Token skips whitespace and //
 * comments and returns braces, quoted strings or bare words. Lookups ignore case and return the
 * first match of the requested kind.
 */
using System.Text;

namespace Tweaker.Runtime.Games;

/// <summary>Minimal Valve KeyValues parser (Steam manifests and libraryfolders.vdf).</summary>
public sealed class Vdf
{
    /// <summary>
    /// Order and duplicate keys are kept; one key may hold a string in one entry and a node in
    /// another.
    /// </summary>
    private readonly List<KeyValuePair<string, object>> _items = new();

    /// <summary>
    /// Returns null when no string value matches, even if a node has that key.
    /// </summary>
    public string? Get(string key) =>
        _items.FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase) && i.Value is string).Value as string;

    public Vdf? Node(string key) =>
        _items.FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase) && i.Value is Vdf).Value as Vdf;

    /// <summary>
    /// Yields only the node-valued children of the named node; string entries are dropped, and a
    /// missing node gives an empty sequence.
    /// </summary>
    public IEnumerable<KeyValuePair<string, Vdf>> Children(string key) =>
        Node(key)?._items.Where(i => i.Value is Vdf).Select(i => new KeyValuePair<string, Vdf>(i.Key, (Vdf)i.Value))
        ?? Array.Empty<KeyValuePair<string, Vdf>>();

    public static Vdf Parse(string text)
    {
        var pos = 0;
        return ParseBlock(text, ref pos);
    }

    private static Vdf ParseBlock(string s, ref int pos)
    {
        var node = new Vdf();
        while (true)
        {
            var key = Token(s, ref pos);
            // A closing brace ends the current block, and end of text ends every open block, so
            // the top-level call returns at end of input or at an unmatched "}". A key with no
            // value after it is dropped.
            if (key is null || key == "}") return node;
            var value = Token(s, ref pos);
            if (value is null) return node;
            if (value == "{")
                node._items.Add(new KeyValuePair<string, object>(key, ParseBlock(s, ref pos)));
            else
                node._items.Add(new KeyValuePair<string, object>(key, value));
        }
    }

    private static string? Token(string s, ref int pos)
    {
        while (pos < s.Length)
        {
            if (char.IsWhiteSpace(s[pos])) { pos++; continue; }
            if (s[pos] == '/' && pos + 1 < s.Length && s[pos + 1] == '/')
            { while (pos < s.Length && s[pos] != '\n') pos++; continue; }
            break;
        }
        if (pos >= s.Length) return null;
        if (s[pos] == '{' || s[pos] == '}') return s[pos++].ToString();
        if (s[pos] == '"')
        {
            var sb = new StringBuilder();
            pos++;
            while (pos < s.Length && s[pos] != '"')
            {
                // A backslash copies the next character literally, so \\ becomes one backslash and
                // \" a quote, while other escapes simply lose the backslash.
                if (s[pos] == '\\' && pos + 1 < s.Length) { sb.Append(s[pos + 1]); pos += 2; continue; }
                sb.Append(s[pos++]);
            }
            // Steps over the closing quote; an unterminated string runs to the end of the text.
            pos++;
            return sb.ToString();
        }
        // Unquoted tokens run until whitespace or a brace.
        var start = pos;
        while (pos < s.Length && !char.IsWhiteSpace(s[pos]) && s[pos] != '{' && s[pos] != '}') pos++;
        return s.Substring(start, pos - start);
    }
}
