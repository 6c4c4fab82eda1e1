/*
 * Checks two things: that the English translation file has every prilero_ key the two projects
 * compile, and that messages render as whole sentences. The repository root is found by walking up
 * from the test output folder to the solution file. The English table is parsed once and shared by
 * all tests.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
using PRILERO.Core.Transfers;
using Xunit;

public class TextsTests
{
    static readonly string Root = Up(AppContext.BaseDirectory);
    static readonly Dictionary<string, string> English = FlatJson.Parse(File.ReadAllText(Path.Combine(Root, "PRILERO", "Translations", "English", "prilero.json")));

    /// <summary>
    /// Nothing stops this recursion on its own; if no PRILERO.sln exists above the folder, it runs
    /// out at the filesystem root.
    /// </summary>
    static string Up(string folder) => File.Exists(Path.Combine(folder, "PRILERO.sln")) ? folder : Up(Path.GetDirectoryName(folder)!);

    /// <summary>
    /// Formats with the English table; an unknown key renders as "[key]", as the last test shows.
    /// </summary>
    static string Say(Message message) => MessageFormat.Format(message, English.GetValueOrDefault, null, null);

    // The .cs files a project compiles: its folder but bin/ and obj/, plus <Compile Include>, less <Compile Remove>.
    static IEnumerable<string> Built(string project)
    {
        string folder = Path.GetDirectoryName(Path.Combine(Root, project))!;
        var items = XDocument.Load(Path.Combine(Root, project)).Descendants("Compile").ToList();
        // An attribute can list several paths separated by ';'. Each path is resolved against the
        // project folder.
        IEnumerable<string> Paths(string attribute) => items.Select(x => (string)x.Attribute(attribute)).Where(x => x != null)
            .SelectMany(x => x.Split(';')).Select(x => Path.GetFullPath(Path.Combine(folder, x)));
        var removed = Paths("Remove").ToHashSet();
        // Only the first folder under the project is checked, so a nested folder named bin
        // somewhere deeper is still scanned.
        var own = Directory.EnumerateFiles(folder, "*.cs", SearchOption.AllDirectories)
            .Where(x => Path.GetRelativePath(folder, x).Split(Path.DirectorySeparatorChar)[0] is not ("bin" or "obj"));
        // Only the file-name part may hold a wildcard: "..\Shared\*.cs" expands to every .cs file
        // in Shared.
        var included = Paths("Include").SelectMany(x => Directory.GetFiles(Path.GetDirectoryName(x)!, Path.GetFileName(x)));
        return own.Concat(included).Select(Path.GetFullPath).Where(x => !removed.Contains(x));
    }

    // A message's key and the keys of every message inside it.
    static IEnumerable<string> Keys(object part) => part switch
    {
        Message message => message.Values.SelectMany(x => Keys(x.Value)).Prepend(message.Key),
        MessageList list => list.Items.SelectMany(Keys),
        Tinted tinted => Keys(tinted.Message),
        _ => [],
    };

    [Fact]
    public void EveryKeyTheBuiltFilesUseHasItsEnglish()
    {
        // Picks up every quoted literal made of prilero_ followed by lowercase letters, digits and
        // underscores. The HashSet drops duplicates that come from files included twice.
        var literals = Built("PRILERO.Core/PRILERO.Core.csproj").Concat(Built("PRILERO/PRILERO.csproj"))
            .SelectMany(x => Regex.Matches(File.ReadAllText(x), "\"(prilero_[a-z0-9_]*)\"").Select(m => m.Groups[1].Value)).ToHashSet();
        // A literal ending in "_" starts a key built at run time; each such family is drawn below from the code that builds it.
        Assert.Equal(["prilero_category_", "prilero_mark_display_", "prilero_mark_muc_copy_"], literals.Where(x => x.EndsWith('_')).Order());
        // These are the keys the three families produce: category name keys from the default
        // taxonomy, the display tooltip with every part, and the multi-user-chest tooltip for each
        // copy value.
        var built = DefaultClassificationTaxonomy.Create().Categories.Values.Select(x => x.NameKey).Where(x => x != null)
            .Concat(Keys(PanelMarks.Display(Enum.GetValues<DisplayPart>()).Tooltip.Body))
            .Concat(Enum.GetValues<MultiUserChestCopy>().SelectMany(x => Keys(PanelMarks.MultiUserChest(x, true).Tooltip.Body)));
        // Missing keys are sorted and deduplicated so that a failure lists each one once.
        Assert.Empty(literals.Where(x => !x.EndsWith('_')).Concat(built).Where(x => !English.ContainsKey(x)).Distinct().Order());
    }

    [Fact]
    public void MessagesComeOutAsTheirSentences()
    {
        Assert.Equal("1 stack left in place (no room)", Say(Message.Of("prilero_result_stays_place").With("reason", Message.Of("prilero_reason_no_room")).Count(1)));
        // Count(1200) is printed with a thousands separator, and the inner Count(2) chooses the
        // plural of "this".
        Assert.Equal("1,200 chests hold these items", Say(Message.Of("prilero_search_status_holds").With("this", Message.Of("prilero_search_this").Count(2)).Count(1200)));
        Assert.Equal("Wood, 2 more stay: no chest takes them", Say(HighlightText.Stays("Wood", 2, false)));
        Assert.Equal(("Display", "Limited: PRILERO turned off chest labels and the arrival glow after errors (see the log); everything else keeps working."),
            PanelMarks.Display([DisplayPart.Labels, DisplayPart.Glow]).Tooltip.Format(English.GetValueOrDefault, null, null));
        // The last function wraps each emphasised value, which here puts the chest name in bold.
        Assert.Equal("Pointing at this chest shows: <b>Ores</b>", ChestLabelPreview.Of("Ores", true).Format(English.GetValueOrDefault, null, (_, x) => "<b>" + x + "</b>").Extra);
        Assert.Equal("[prilero_missing]", Say(Message.Of("prilero_missing")));
    }
}
