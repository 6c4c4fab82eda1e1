using System.Collections.Generic;

namespace PRILERO.Interface;

// The panel reads this at every paint instead of each subsystem's own
// fault, so a panel built before a failure does not keep showing a
// feature as alive after PRILERO has switched it off.
internal static class DisplayFaults
{
    internal const Core.Interface.DisplayPart Where = Core.Interface.DisplayPart.Where;
    internal const Core.Interface.DisplayPart Search = Core.Interface.DisplayPart.Search;
    internal const Core.Interface.DisplayPart Categories = Core.Interface.DisplayPart.Categories;
    internal const Core.Interface.DisplayPart Labels = Core.Interface.DisplayPart.Labels;
    internal const Core.Interface.DisplayPart Glow = Core.Interface.DisplayPart.Glow;
    internal const Core.Interface.DisplayPart Results = Core.Interface.DisplayPart.Results;
    internal const Core.Interface.DisplayPart ThroughWalls = Core.Interface.DisplayPart.ThroughWalls;

    /// <summary>
    /// Keeps parts in the order they first failed. Add ignores repeats, so each part appears once.
    /// </summary>
    private static readonly List<Core.Interface.DisplayPart> off = new();

    internal static IReadOnlyList<Core.Interface.DisplayPart> Off => off;

    internal static void Add(Core.Interface.DisplayPart part)
    {
        if (!off.Contains(part)) off.Add(part);
    }
}
