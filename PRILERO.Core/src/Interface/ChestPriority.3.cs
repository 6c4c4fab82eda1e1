using System;

namespace PRILERO.Core.Interface;

/// <summary>The stored chest priority and the named bands players see
/// in place of the raw number.
///
/// A higher stored rank fills first, while the displayed level counts
/// upward from the highest, so "1" is highest and <see cref="Lowest"/> is 10.
///
/// Pure: shared by every place that shows a priority, so they can never
/// contradict one another.</summary>
public static partial class ChestPriority
{
    /// <summary>Written as 1, stored as rank 4.</summary>
    public const int Highest = 1;

    /// <summary>Written as 10, stored as rank -5.</summary>
    public const int Lowest = 10;

    /// <summary>Written as 5, stored as rank 0.</summary>
    public const int Default = 5;

    /// <summary>Displayed level 1-10 for a stored rank.</summary>
    public static int Level(int rank)
    {
        // Displayed level is 5 - rank within the range; for example, rank 2 is level 3 and rank -3
        // is level 8. Ranks beyond either end clamp to level 1 or 10.
        return rank < 4 && rank > -5 ? 5 - rank : rank >= 4 ? Highest : Lowest;
    }

    /// <summary>Stored rank 4..-5 for a displayed level, clamped to
    /// 1-10 first.</summary>
    public static int Rank(int level)
    {
        // Level 1 becomes rank 4 and level 10 becomes rank -5; levels outside the range are
        // clamped first, so Rank(Level(r)) gives back r only for ranks in 4..-5.
        return 5 - Math.Max(1, Math.Min(Lowest, level));
    }

    /// <summary>Critical, Urgent, Normal, Moderate, Minor and
    /// Fuhgeddaboudit by level.</summary>
    public static string Name(int level)
    {
        // Bands: 1 Critical, 2-3 Urgent, 4-5 Normal, 6-7 Moderate, 8-9 Minor, 10 and above
        // Fuhgeddaboudit; level 0 or below counts as Critical.
        return level <= 1 ? "Critical" :
            level <= 3 ? "Urgent" :
            level <= 5 ? "Normal" :
            level <= 7 ? "Moderate" :
            level <= 9 ? "Minor" : "Fuhgeddaboudit";
    }

    /// <summary>Title of the picker's card: with a rule, the chest and its
    /// priority name; without one, just the chest.</summary>
    public static string Heading(int rank, bool ruled)
    {
        return ruled ? "This chest · " + Name(Level(rank))
            : "This chest";
    }

    /// <summary>
    /// The label marks the chosen level only when the chest has a rule; with no rule, the tooltip
    /// also explains that the priority has nowhere to live.
    /// </summary>
    public static (string label, string tooltip) Tooltip(int level, int chosen, bool ruled)
    {
        return ($"Priority {level}: {Name(level)}" + (ruled && level == chosen ? " (this chest)" : ""),
            "Lower numbers fill first. At the same priority, the most specific rule fills first." +
            (ruled ? string.Empty : "\nSet a rule first: priority belongs to the rule."));
    }

    /// <summary>Coarse level band (1-10 -> 0-5) for sorts, grouping and
    /// styling.</summary>
    public static int Band(int level) => level <= 1 ? 0 :
        level <= 3 ? 1 : level <= 5 ? 2 : level <= 7 ? 3 : level <= 9 ? 4 : 5;

    /// <summary>Spoken form of a stored rank, "priority 3 (Urgent)";
    /// empty for the default rank 0.</summary>
    public static string Short(int rank) => rank == 0 ? string.Empty
        : "priority " + Level(rank) + " (" + Name(Level(rank)) + ")";

    /// <summary>The stored rank `step` levels away from `rank`; null past
    /// either end of the level range.</summary>
    public static int? Step(int rank, int step)
    {
        // Steps in levels, not ranks, so a positive step moves toward a lower priority; from level
        // 9, step +2 is null and does not clamp to 10.
        var level = Level(rank) + step;
        return level >= Highest && level <= Lowest ? Rank(level) : null;
    }
}
