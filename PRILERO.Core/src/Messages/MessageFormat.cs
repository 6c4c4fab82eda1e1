/*
 * Turns a Message or MessageList into text. A message looks up its key's text, picks a plural
 * form, then scans for {name} placeholders and fills each one through Value. A list renders each
 * item through Part, which calls back into both Format overloads, then joins the parts by the
 * list's kind. The tint callback wraps toned values and may be null.
 */
using System.Globalization;
using System.Text;

namespace PRILERO.Core.Messages;

/// <summary>
/// Draws messages from the texts a lookup gives. A text names its values as {name}; a counted
/// message's text may hold its forms as "one|other", the first for a count of one, and fills {count}.
/// A key the lookup lacks is drawn as [key]. The list words come from the keys prilero_list_and,
/// prilero_list_or and prilero_list_more.
/// </summary>
public static class MessageFormat
{
    public static string Format(Message message, Func<string, string> lookup, CultureInfo culture, Func<Tone, string, string> tint)
    {
        if (message == null) throw new ArgumentNullException(nameof(message));
        if (lookup == null) throw new ArgumentNullException(nameof(lookup));
        culture ??= CultureInfo.InvariantCulture;
        string text = lookup(message.Key);
        // A missing text shows the key in brackets, so key "x" gives "[x]".
        if (text == null) return "[" + message.Key + "]";
        if (message.Number is long count)
        {
            string[] forms = text.Split('|');
            // With "one|other", a count of 1 takes "one" and any other count (0, 2, -1) takes the
            // last form. Middle forms are never picked, and a text without '|' serves every count.
            text = count == 1 || forms.Length == 1 ? forms[0] : forms[forms.Length - 1];
        }
        var result = new StringBuilder(text.Length + 16);
        for (int at = 0; at < text.Length;)
        {
            // A placeholder runs to the first '}' after the '{', so "{a{b}" yields the name "a{b".
            int close = text[at] == '{' ? text.IndexOf('}', at + 1) : -1;
            string name = close > at ? text.Substring(at + 1, close - at - 1) : null;
            string value = name == null ? null : Value(message, name, lookup, culture, tint);
            // An unclosed brace, or a name no value fills, is copied as written, and the scan
            // resumes just after the '{'.
            if (value == null) { result.Append(text[at]); at++; continue; }
            result.Append(value);
            at = close + 1;
        }
        return result.ToString();
    }

    public static string Format(MessageList list, Func<string, string> lookup, CultureInfo culture, Func<Tone, string, string> tint)
    {
        if (list == null) throw new ArgumentNullException(nameof(list));
        if (lookup == null) throw new ArgumentNullException(nameof(lookup));
        culture ??= CultureInfo.InvariantCulture;
        // Items that render empty are dropped before joining, so they leave no stray separators.
        var parts = list.Items.Select(item => Part(item, lookup, culture, tint)).Where(x => x.Length != 0).ToList();
        if (list.More > 0) parts.Add(Format(Message.Of("prilero_list_more").Count(list.More), lookup, culture, tint));
        switch (list.Kind)
        {
            case ListKind.Lines: return string.Join("\n", parts);
            case ListKind.Parts: return string.Join(" · ", parts);
            case ListKind.Unit: return string.Join("/", parts);
            case ListKind.Keys: return string.Join(" + ", parts);
            case ListKind.And:
            case ListKind.Or:
                // Zero parts give "" and one part is returned alone, with no list word.
                if (parts.Count < 2) return string.Join("", parts);
                string word = lookup(list.Kind == ListKind.And ? "prilero_list_and" : "prilero_list_or")
                    ?? (list.Kind == ListKind.And ? " and " : " or ");
                // Parts A, B, C with And give "A, B and C": commas between the leading parts, then
                // the word before the last.
                return string.Join(", ", parts.Take(parts.Count - 1)) + word + parts[parts.Count - 1];
            default: return string.Join(", ", parts);
        }
    }

    private static string Value(Message message, string name, Func<string, string> lookup, CultureInfo culture, Func<Tone, string, string> tint)
    {
        // {count} comes from Number with culture grouping (1234 gives "1,234" invariantly), unless
        // a value named count is supplied.
        if (name == "count" && message.Number is long count && message.Values.All(x => x.Name != "count"))
            return count.ToString("N0", culture);
        foreach (var (key, value, tone) in message.Values)
        {
            if (key != name) continue;
            string text = Part(value, lookup, culture, tint);
            // The first value with a matching name wins, and its tone applies only when a tint
            // callback exists.
            return tone is Tone shade && tint != null ? tint(shade, text) : text;
        }
        return null;
    }

    /// <summary>
    /// Null becomes "". A long is grouped like the count, and other formattables use the culture's
    /// default format.
    /// </summary>
    private static string Part(object item, Func<string, string> lookup, CultureInfo culture, Func<Tone, string, string> tint) => item switch
    {
        string text => text,
        Message message => Format(message, lookup, culture, tint),
        MessageList list => Format(list, lookup, culture, tint),
        Tinted tinted => tint == null ? Format(tinted.Message, lookup, culture, null) : tint(tinted.Tone, Format(tinted.Message, lookup, culture, tint)),
        long number => number.ToString("N0", culture),
        IFormattable formattable => formattable.ToString(null, culture),
        _ => item?.ToString() ?? "",
    };
}
