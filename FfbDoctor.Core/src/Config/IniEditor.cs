using System.Text;

namespace FfbDoctor.Core.Config;

/// <summary>
/// Faithful editing of the games' Boost.PropertyTree INI flavor: a
/// round-trip model that keeps untouched lines -- including every comment --
/// byte for byte and rewrites only what a call asks about.
/// </summary>
public sealed class IniEditor
{
    private readonly byte[] _preamble;
    private readonly Encoding _encoding;
    private readonly List<Line> _lines;
    private readonly string _newline;

    private IniEditor(byte[] preamble, Encoding encoding, List<Line> lines, string newline)
    {
        _preamble = preamble;
        _encoding = encoding;
        _lines = lines;
        _newline = newline;
    }

    /// <summary>
    /// Reads UTF-8, UTF-16 or Latin-1 (the formats the games write); anything
    /// else that still decodes is round-tripped as Latin-1, which loses nothing
    /// because that encoding is a byte-for-byte identity map. A file carrying a
    /// UTF-8 byte-order mark decodes as UTF-8 with the mark set aside as
    /// preamble, so it round-trips byte for byte.
    /// </summary>
    public static IniEditor FromBytes(byte[]? bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        var preamble = bytes is [0xEF, 0xBB, 0xBF, ..] ? bytes[..3]
            : bytes is [0xFF, 0xFE, ..] ? bytes[..2]
            : bytes is [0xFE, 0xFF, ..] ? bytes[..2]
            : [];
        // The encoders emit no mark because ToBytes prepends the saved preamble. Throwing on
        // invalid bytes sends undecodable input to the Latin-1 fallback.
        Encoding encoding = preamble.Length switch
        {
            3 => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
            2 when preamble[0] == 0xFF => new UnicodeEncoding(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true),
            2 => new UnicodeEncoding(bigEndian: true, byteOrderMark: false, throwOnInvalidBytes: true),
            _ => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
        };

        // The mark is left out of the decoded text so it can't stick to the first line; ToBytes
        // writes it back from _preamble.
        var view = bytes.AsSpan(preamble.Length);
        string? text = null;
        try
        {
            text = encoding.GetString(view);
        }
        catch (DecoderFallbackException)
        {
        }

        // .NET's UTF-8 fallback may recover bytes into replacement characters
        // instead of throwing, so confirm the decode survives a round trip;
        // anything that doesn't is treated as an ANSI/OEM legacy encoding.
        if (text is null || !view.SequenceEqual(encoding.GetBytes(text)))
        {
            // The preamble stays set aside, so a BOM-led file that falls back here still writes
            // its mark back ahead of the Latin-1 body.
            encoding = Encoding.Latin1;
            text = encoding.GetString(view);
        }

        var lines = new List<Line>();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] is not ('\n' or '\r'))
            {
                continue;
            }

            // CRLF is one two-char ending, and a lone CR or LF is one char. "a\r\nb" gives ("a",
            // "\r\n") and ("b", "").
            var skip = text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1;
            lines.Add(new Line(text[start..i], text[i..(i + skip)]));
            i += skip - 1;
            start = i + 1;
        }
        // A trailing unterminated line keeps an empty ending, so ToBytes adds no newline the file
        // didn't have. An empty file has no lines.
        if (start < text.Length)
        {
            lines.Add(new Line(text[start..], string.Empty));
        }

        // Added lines follow the first ending found. A file with no line break gets CRLF.
        var newline = lines.Select(l => l.Ending).FirstOrDefault(e => e.Length > 0) ?? "\r\n";
        return new IniEditor(preamble, encoding, lines, newline);
    }

    public byte[] ToBytes()
    {
        var text = new StringBuilder();
        foreach (var line in _lines)
        {
            text.Append(line.Text).Append(line.Ending);
        }

        var body = _encoding.GetBytes(text.ToString());
        var result = new byte[_preamble.Length + body.Length];
        var copied = 0;
        _preamble.AsSpan().CopyTo(result.AsSpan(copied));
        copied += _preamble.Length;
        body.AsSpan().CopyTo(result.AsSpan(copied));
        copied += body.Length;
        return result;
    }

    public bool HasSection(string section) => Ranges(section).Count > 0;

    public string? Get(string section, string key)
    {
        var index = FindKey(section, key);
        if (index is not int i || ParseKey(_lines[i].Text) is not { } pair)
        {
            return null;
        }
        var text = _lines[i].Text;
        // An empty value returns "" rather than null.
        return text[pair.ValueStart..pair.ValueEnd];
    }

    /// <summary>Keys of a section in file order, duplicates (which Boost accepts) included.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> SectionKeys(string section)
        => Ranges(section)
            .SelectMany(r => Enumerable.Range(r.Start + 1, r.End - r.Start - 1))
            .Select(LineAt)
            .Where(x => x.Pair is not null)
            .Select(x => KeyValuePair.Create(x.Pair!.Value.Name, x.Text[x.Pair!.Value.ValueStart..x.Pair!.Value.ValueEnd]))
            .ToList();

    /// <summary>
    /// The section's own lines -- header, entries, comments -- in order, each
    /// closed with its own ending or the file's newline if it ran to the end
    /// unterminated. Clawing a diverged section onto a fresh canonical base
    /// wants those bytes verbatim, not a key list re-sorted and re-breathed.
    /// </summary>
    public string? SectionText(string section)
    {
        var ranges = Ranges(section);
        if (ranges.Count == 0)
        {
            return null;
        }
        var text = new StringBuilder();
        foreach (var (header, end) in ranges)
        {
            for (var i = header; i < end; i++)
            {
                // The header is included. An unterminated last line gets _newline so the text
                // always ends terminated.
                text.Append(_lines[i].Text).Append(_lines[i].Ending.Length > 0 ? _lines[i].Ending : _newline);
            }
        }
        return text.ToString();
    }

    /// <summary>Sets a key in place (last occurrence wins), else appends (and the section if it doesn't exist).</summary>
    public void Set(string section, string key, string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        if (FindKey(section, key) is int index)
        {
            var line = _lines[index].Text;
            var pair = ParseKey(line)!.Value;
            // Only the value span changes. For example, "Gain = 50 ; max" becomes "Gain = 75 ;
            // max".
            _lines[index].Text = line[..pair.ValueStart] + value + line[pair.ValueEnd..];
            return;
        }

        var ranges = Ranges(section);
        if (ranges.Count == 0)
        {
            AppendLines(["[" + section + "]", key + "=" + value]);
            return;
        }

        var (_, sectionEnd) = ranges[^1];
        var last = sectionEnd - 1;
        // Backs over trailing blank lines, never past the header, so the key lands after the last
        // non-blank line, ahead of the blank separator.
        while (last > ranges[^1].Start && _lines[last].Text.Trim().Length == 0)
        {
            last--;
        }
        // The new line inherits the old last line's ending. If that line ended the file
        // unterminated, it gets _newline and the new line stays unterminated.
        var ending = _lines[last].Ending;
        if (ending.Length == 0)
        {
            _lines[last].Ending = _newline;
        }
        _lines.Insert(last + 1, new Line(key + "=" + value, ending));
    }

    /// <summary>All occurrences of the key in the named section. True if anything was removed.</summary>
    public bool RemoveKey(string section, string key)
    {
        var removable = Ranges(section)
            .SelectMany(r => Enumerable.Range(r.Start + 1, r.End - r.Start - 1))
            .Where(i => ParseKey(_lines[i].Text) is { } pair
                && string.Equals(pair.Name, key, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Removing from the highest index down keeps the remaining indices valid.
        foreach (var index in removable.AsEnumerable().Reverse())
        {
            _lines.RemoveAt(index);
        }
        return removable.Count > 0;
    }

    /// <summary>Removes a whole section (all occurrences, if the file has several). True if anything was removed.</summary>
    public bool RemoveSection(string section)
    {
        var ranges = Ranges(section);
        // A range runs up to the next header, so comments just above a following section go with
        // this one.
        foreach (var (start, end) in ranges.AsEnumerable().Reverse())
        {
            _lines.RemoveRange(start, end - start);
        }
        return ranges.Count > 0;
    }

    /// <summary>
    /// Appends verbatim text and ensures it starts on its own line -- the
    /// builder for sections that are already serialized INI text.
    /// </summary>
    public void AppendText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Only CRLF is normalized, so a lone CR stays inside a line. Every line gets the file's
        // newline, not the caller's.
        var split = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();
        if (split.Count > 0 && split[^1].Length == 0)
        {
            split.RemoveAt(split.Count - 1);
        }
        AppendLines(split);
    }

    private void AppendLines(IReadOnlyList<string> lines)
    {
        if (_lines.Count > 0 && _lines[^1].Ending.Length == 0)
        {
            _lines[^1].Ending = _newline;
        }
        // A blank separator line is added unless the file is empty or already ends on a blank
        // line.
        if (_lines.Count > 0 && _lines[^1].Text.Trim().Length > 0)
        {
            _lines.Add(new Line(string.Empty, _newline));
        }
        _lines.AddRange(lines.Select(l => new Line(l, _newline)));
    }

    /// <summary>Last key match across every matching section -- Boost's last-wins ordering.</summary>
    private int? FindKey(string section, string key)
    {
        int? found = null;
        foreach (var (start, end) in Ranges(section))
        {
            for (var i = start + 1; i < end; i++)
            {
                if (ParseKey(_lines[i].Text) is { } pair
                    && string.Equals(pair.Name, key, StringComparison.OrdinalIgnoreCase))
                {
                    found = i;
                }
            }
        }
        return found;
    }

    /// <summary>[header, exclusive end) line ranges of every section occurrence, file order.</summary>
    private List<(int Start, int End)> Ranges(string section)
    {
        ArgumentNullException.ThrowIfNull(section);

        var ranges = new List<(int, int)>();
        int? open = null;
        // The index runs one past the end with a non-null empty name, so a section still open at
        // end of file is closed at _lines.Count.
        for (var index = 0; index <= _lines.Count; index++)
        {
            var name = index < _lines.Count ? Header(_lines[index].Text) : string.Empty;
            if (name is not null)
            {
                if (open is int start)
                {
                    ranges.Add((start, index));
                    open = null;
                }
                // The index guard keeps the sentinel from opening a range. A repeated header
                // closes the current range and opens a new one, so duplicates stay separate.
                if (index < _lines.Count && string.Equals(name, section, StringComparison.OrdinalIgnoreCase))
                {
                    open = index;
                }
            }
        }
        return ranges;
    }

    private static string? Header(string text)
    {
        var trimmed = StripComment(text).Trim();
        return trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[^1] == ']'
            ? trimmed[1..^1].Trim()
            : null;
    }

    /// <summary>The value span sits verbatim in the line, so replacing it leaves every other byte untouched.</summary>
    private static KeyLine? ParseKey(string text)
    {
        // ';' starts a comment anywhere in the line, so a value never contains one.
        var code = StripComment(text);
        var eq = code.IndexOf('=', StringComparison.Ordinal);
        if (eq < 0 || code[..eq].Trim().Length == 0)
        {
            return null;
        }

        var valueStart = eq + 1;
        var valueEnd = code.Length;
        while (valueStart < valueEnd && code[valueStart] is '\t' or ' ')
        {
            valueStart++;
        }
        while (valueEnd > valueStart && char.IsWhiteSpace(code[valueEnd - 1]))
        {
            valueEnd--;
        }
        // An empty value is anchored right after '=', so setting "Key =   ; c" to 75 gives "Key
        // =75   ; c".
        return valueStart == valueEnd
            ? new KeyLine(code[..eq].Trim(), eq + 1, eq + 1)
            : new KeyLine(code[..eq].Trim(), valueStart, valueEnd);
    }

    private static string StripComment(string line)
    {
        var end = line.IndexOf(';', StringComparison.Ordinal);
        return end < 0 ? line : line[..end];
    }

    private (string Text, KeyLine? Pair) LineAt(int i)
        => (_lines[i].Text, ParseKey(_lines[i].Text));

    private sealed class Line
    {
        public Line(string text, string ending)
        {
            Text = text;
            Ending = ending;
        }

        public string Text { get; set; }
        public string Ending { get; set; }
    }

    private readonly record struct KeyLine(string Name, int ValueStart, int ValueEnd);
}
