using System.Globalization;

namespace PRILERO.Core.Messages;

/// <summary>How a list of message parts is joined.</summary>
public enum ListKind { Comma, And, Or, Lines, Parts, Unit, Keys }

/// <summary>The colour a part of a message is drawn in; the host picks the shade.</summary>
public enum Tone { Heading, Aside, Dim, Value, On, Cleared, Problem, Hint, Warning, Label, Faint, Muted, Lead }

/// <summary>
/// A line to show, kept as a text key with named values so the host can draw it in the player's
/// language. Immutable and compared by value: two messages with the same key, count and values are equal.
/// </summary>
public sealed class Message : IEquatable<Message>
{
    private readonly (string Name, object Value, Tone? Tone)[] values;

    private Message(string key, long? count, (string, object, Tone?)[] values)
    {
        Key = key;
        Number = count;
        this.values = values;
    }

    /// <summary>The text key, looked up when the message is drawn.</summary>
    public string Key { get; }

    /// <summary>The count that picks the plural form, if any.</summary>
    public long? Number { get; }

    /// <summary>The named values, in the order they were given.</summary>
    public IReadOnlyList<(string Name, object Value, Tone? Tone)> Values => values;

    public static Message Of(string key) =>
        new Message(key ?? throw new ArgumentNullException(nameof(key)), null, Array.Empty<(string, object, Tone?)>());

    public Message With(string name, string value, Tone? tone = null) => Add(name, value ?? "", tone);

    public Message With(string name, long value, Tone? tone = null) => Add(name, value, tone);

    public Message With(string name, Message value, Tone? tone = null) => Add(name, value ?? throw new ArgumentNullException(nameof(value)), tone);

    public Message With(string name, MessageList value, Tone? tone = null) => Add(name, value ?? throw new ArgumentNullException(nameof(value)), tone);

    /// <summary>Picks the plural form for <paramref name="count"/> and fills the {count} placeholder.</summary>
    public Message Count(long count) => new Message(Key, count, values);

    private Message Add(string name, object value, Tone? tone)
    {
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("A message value needs a name.", nameof(name));
        var copy = new (string, object, Tone?)[values.Length + 1];
        Array.Copy(values, copy, values.Length);
        copy[values.Length] = (name, value, tone);
        return new Message(Key, Number, copy);
    }

    public bool Equals(Message other) =>
        other is not null && Key == other.Key && Number == other.Number && values.SequenceEqual(other.values);

    public override bool Equals(object obj) => Equals(obj as Message);

    public override int GetHashCode() => values.Aggregate(Key.GetHashCode() * 31 + Number.GetHashCode(), (hash, value) => hash * 31 + value.GetHashCode());

    public override string ToString() => Key;
}

/// <summary>Parts joined as one: a comma list, lines, keys of a chord, and the like; More counts the parts left out.</summary>
public sealed class MessageList : IEquatable<MessageList>
{
    private MessageList(ListKind kind, object[] items, int more)
    {
        Kind = kind;
        Items = Array.AsReadOnly(items);
        More = more;
    }

    public ListKind Kind { get; }

    /// <summary>Strings, Messages, MessageLists and Tinted parts; anything else is drawn by its invariant text.</summary>
    public IReadOnlyList<object> Items { get; }

    public int More { get; }

    public static MessageList Of(ListKind kind, IEnumerable<object> items) =>
        new MessageList(kind, (items ?? throw new ArgumentNullException(nameof(items))).Where(x => x != null).ToArray(), 0);

    /// <summary>The same list, saying that <paramref name="hidden"/> more parts were left out.</summary>
    public MessageList WithMore(int hidden) => new MessageList(Kind, Items.ToArray(), Math.Max(0, hidden));

    public bool Equals(MessageList other) =>
        other is not null && Kind == other.Kind && More == other.More && Items.SequenceEqual(other.Items);

    public override bool Equals(object obj) => Equals(obj as MessageList);

    public override int GetHashCode() => Items.Aggregate((int)Kind * 31 + More, (hash, item) => hash * 31 + item.GetHashCode());
}

/// <summary>A list part drawn in its own colour.</summary>
public sealed class Tinted : IEquatable<Tinted>
{
    private Tinted(Message message, Tone tone)
    {
        Message = message;
        Tone = tone;
    }

    public Message Message { get; }
    public Tone Tone { get; }

    public static Tinted Of(Message message, Tone tone) => new Tinted(message ?? throw new ArgumentNullException(nameof(message)), tone);

    public bool Equals(Tinted other) => other is not null && Tone == other.Tone && Message.Equals(other.Message);
    public override bool Equals(object obj) => Equals(obj as Tinted);
    public override int GetHashCode() => Message.GetHashCode() * 31 + (int)Tone;
}

/// <summary>A tooltip: a heading (a message, or a name shown as it is) and an optional body.</summary>
public sealed class Tooltip : IEquatable<Tooltip>
{
    private Tooltip(Message heading, string name, object body)
    {
        Heading = heading;
        Name = name;
        Body = body;
    }

    public Message Heading { get; }
    public string Name { get; }

    /// <summary>A Message, a MessageList, or null.</summary>
    public object Body { get; }

    public static Tooltip Of(Message heading) => new Tooltip(heading ?? throw new ArgumentNullException(nameof(heading)), null, null);
    public static Tooltip Of(Message heading, Message body) => new Tooltip(heading ?? throw new ArgumentNullException(nameof(heading)), null, body);
    public static Tooltip Of(Message heading, MessageList body) => new Tooltip(heading ?? throw new ArgumentNullException(nameof(heading)), null, body);
    public static Tooltip Named(string name, Message body) => new Tooltip(null, name ?? "", body);
    public static Tooltip Named(string name, MessageList body) => new Tooltip(null, name ?? "", body);

    /// <summary>The heading line and the body, each drawn by <see cref="MessageFormat"/>; Extra is empty without a body.</summary>
    public (string Main, string Extra) Format(Func<string, string> lookup, CultureInfo culture, Func<Tone, string, string> tint)
    {
        string main = Heading == null ? Name : MessageFormat.Format(Heading, lookup, culture, tint);
        string extra = Body switch
        {
            Message message => MessageFormat.Format(message, lookup, culture, tint),
            MessageList list => MessageFormat.Format(list, lookup, culture, tint),
            _ => "",
        };
        return (main, extra);
    }

    public bool Equals(Tooltip other) =>
        other is not null && Equals(Heading, other.Heading) && Name == other.Name && Equals(Body, other.Body);

    public override bool Equals(object obj) => Equals(obj as Tooltip);
    public override int GetHashCode() => (Heading?.GetHashCode() ?? 0) * 31 + (Name?.GetHashCode() ?? 0) * 7 + (Body?.GetHashCode() ?? 0);
}
