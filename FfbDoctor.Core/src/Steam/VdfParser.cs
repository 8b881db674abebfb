namespace FfbDoctor.Core.Steam;

/// <summary>
/// A node in a parsed Valve KeyValues file: either a scalar or an object.
/// </summary>
public sealed class VdfNode
{
    /// <summary>
    /// A list rather than a dictionary keeps duplicate keys and file order. The indexer returns the
    /// first match, and an absent key yields a default pair whose Value is null.
    /// </summary>
    private readonly List<KeyValuePair<string, VdfNode>> _children = [];

    public VdfNode(string? value = null) => Value = value;

    /// <summary>The scalar value, or <c>null</c> if this node is an object.</summary>
    public string? Value { get; }

    /// <summary>The object's children, in file order and with keys' original case.</summary>
    public IReadOnlyList<KeyValuePair<string, VdfNode>> Children => _children;

    /// <summary>Looks up a child by name, ignoring case. Returns <c>null</c> if absent.</summary>
    public VdfNode? this[string key] => _children
        .FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>Gets a child's scalar value by name, or <c>null</c> if absent.</summary>
    public string? GetString(string key) => this[key]?.Value;

    internal void Add(string key, VdfNode child) => _children.Add(new(key, child));
}

/// <summary>
/// A reader for Valve's KeyValues (VDF) format — the text format behind
/// <c>steamapps/libraryfolders.vdf</c> and every <c>appmanifest_*.acf</c>.
/// </summary>
/// <remarks>
/// <para>
/// Format: a key is a string. A value is either a string or an object in
/// braces. Keys and values may be unquoted when they contain no whitespace
/// or <c>{}"</c>.
/// </para>
/// <para>
/// <c>//</c> starts a comment that runs to the end of the line. Escape sequences
/// inside strings: <c>\\</c> <c>\"</c> <c>\n</c> <c>\t</c>.
/// </para>
/// </remarks>
public static class Vdf
{
    /// <summary>Parses a VDF document; conditional tags are skipped.</summary>
    public static VdfNode Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Tokenize is lazy, and materialising it lets the parser index tokens by position.
        var tokens = Tokenize(text).ToList();
        var pos = 0;
        var root = new VdfNode();
        ParseChildren(tokens, ref pos, root, topLevel: true);
        return root;
    }

    /// <summary>Parses the file at <paramref name="path"/>.</summary>
    public static VdfNode ParseFile(string path) =>
        Parse(File.ReadAllText(path));

    private static void ParseChildren(
        List<Token> tokens, ref int pos, VdfNode parent, bool topLevel)
    {
        while (pos < tokens.Count)
        {
            var t = tokens[pos];

            if (t.Kind == TokenKind.Close)
            {
                if (topLevel)
                {
                    throw new FormatException("Unexpected '}' at top level.");
                }
                pos++;
                return;
            }

            if (t.Kind != TokenKind.String)
            {
                throw new FormatException($"Expected a key, found '{t.Text}'.");
            }

            var key = t.Text;
            pos++;

            // A conditional tag may follow the key or the value, as in "key" "value" [$WIN32]. One
            // tag is dropped at each place, and the entry is kept whatever the platform.
            SkipConditional(tokens, ref pos);

            if (pos >= tokens.Count)
            {
                throw new FormatException($"Key '{key}' has no value.");
            }

            var value = tokens[pos];

            if (value.Kind == TokenKind.Open)
            {
                pos++;
                var child = new VdfNode();
                ParseChildren(tokens, ref pos, child, topLevel: false);
                parent.Add(key, child);
            }
            else if (value.Kind == TokenKind.String)
            {
                pos++;
                parent.Add(key, new VdfNode(value.Text));
            }
            else
            {
                throw new FormatException($"Key '{key}' is followed by '{value.Text}'.");
            }

            SkipConditional(tokens, ref pos);
        }

        // Running out of tokens inside braces means the object was never closed. At top level it
        // is the normal end.
        if (!topLevel)
        {
            throw new FormatException("Missing closing '}'.");
        }
    }

    // [$WIN32], [$POSIX], [$X360] tags are skipped. We keep the entry.
    private static void SkipConditional(List<Token> tokens, ref int pos)
    {
        if (pos < tokens.Count && tokens[pos].Kind == TokenKind.Conditional)
        {
            pos++;
        }
    }

    private static IEnumerable<Token> Tokenize(string text)
    {
        var i = 0;

        while (i < text.Length)
        {
            var c = text[i];

            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            // A comment is recognised only where a token starts. The unquoted scan does not stop
            // at '/', so a//b stays one token.
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
            {
                // The newline is left for the whitespace branch.
                while (i < text.Length && text[i] != '\n')
                {
                    i++;
                }
                continue;
            }

            if (c == '{')
            {
                i++;
                yield return new Token(TokenKind.Open, "{");
                continue;
            }

            if (c == '}')
            {
                i++;
                yield return new Token(TokenKind.Close, "}");
                continue;
            }

            if (c == '[')
            {
                var end = text.IndexOf(']', i);
                // An unclosed '[' takes the rest of the text as the tag.
                end = end < 0 ? text.Length : end + 1;
                yield return new Token(TokenKind.Conditional, text[i..end]);
                i = end;
                continue;
            }

            if (c == '"')
            {
                i++;
                var buf = new System.Text.StringBuilder();

                while (i < text.Length && text[i] != '"')
                {
                    // Any other escaped character is kept as it is, which covers \\ and \". A
                    // backslash as the final character is appended literally.
                    if (text[i] == '\\' && i + 1 < text.Length)
                    {
                        var escaped = text[i + 1];
                        buf.Append(escaped switch
                        {
                            'n' => '\n',
                            't' => '\t',
                            _ => escaped
                        });
                        i += 2;
                        continue;
                    }
                    buf.Append(text[i]);
                    i++;
                }
                // This skips the closing quote. For an unterminated string it steps past the end,
                // and the rest of the text becomes the value.
                i++;

                yield return new Token(TokenKind.String, buf.ToString());
                continue;
            }

            // Unquoted token.
            var start = i;
            // This token is never empty, because whitespace, quotes and braces were handled above.
            // A '[' inside it does not end it.
            while (i < text.Length
                   && !char.IsWhiteSpace(text[i])
                   && text[i] is not ('"' or '{' or '}'))
            {
                i++;
            }
            yield return new Token(TokenKind.String, text[start..i]);
        }
    }

    private enum TokenKind { String, Open, Close, Conditional }

    private readonly record struct Token(TokenKind Kind, string Text);
}
