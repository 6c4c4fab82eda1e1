using PRILERO.Core.Messages;
using Xunit;

public class MessageFormatTests
{
    static readonly Dictionary<string, string> texts = new()
    {
        ["a"] = "{count} chest holds {item}|{count} chests hold {item}",
        ["b"] = "Moved {what}",
        ["prilero_list_and"] = " and ",
        ["prilero_list_more"] = "{count} more",
    };

    static string Lookup(string key) => texts.TryGetValue(key, out var text) ? text : null;

    [Fact]
    public void PlaceholdersCountsAndListsComeOutAsTheirSentence()
    {
        Assert.Equal("1 chest holds Wood", MessageFormat.Format(Message.Of("a").With("item", "Wood").Count(1), Lookup, null, null));
        Assert.Equal("3 chests hold <b>Wood</b>", MessageFormat.Format(Message.Of("a").With("item", "Wood", Tone.Label).Count(3), Lookup, null, (_, text) => "<b>" + text + "</b>"));
        var list = MessageList.Of(ListKind.And, new object[] { "Wood", Message.Of("b").With("what", "Stone") }).WithMore(2);
        Assert.Equal("Wood, Moved Stone and 2 more", MessageFormat.Format(list, Lookup, null, null));
        Assert.Equal("[missing]", MessageFormat.Format(Message.Of("missing"), Lookup, null, null));
    }
}
