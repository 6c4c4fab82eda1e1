/*
 * Defines the immutable data the cleanup planner takes in and hands back: chest mirrors and an
 * input bundle that validate their arguments in their constructors, plus move, remainder and plan
 * results that only this assembly can build. CleanupInput copies the chest sequence into a
 * read-only array and rejects null entries, repeated ids and two chests that share one inventory
 * id, so any lookup by either key can assume it is unique. CleanupMove carries a planned
 * destination cell and merge data, and its TryMergeTarget passes them to TransferGrid when the
 * move is carried out. The optional delegates and the held set are only stored on the input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Transfers;

/// <summary>A planner-side chest mirror; the model adds none of the game's dependencies.</summary>
public sealed class CleanupChest
{
    public CleanupChest(
        string id,
        string rulePayload,
        TransferInventorySnapshot inventory,
        bool locallyOwned,
        bool optOut = false,
        double distance = 0)
    {
        // Id is passed through TransferCanonical.Text with a 256 limit and empty input disallowed;
        // CleanupInput checks the stored result, not the raw argument, for duplicates.
        this.Id = TransferCanonical.Text(id, 256, allowEmpty: false);
        this.RulePayload = rulePayload ?? throw new ArgumentNullException(nameof(rulePayload));
        this.Inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
        // NaN fails every comparison, so it needs its own test or it would pass the negative
        // check; for example, 0 is accepted and -0.5 throws.
        if (double.IsNaN(distance) || distance < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(distance));
        }

        this.LocallyOwned = locallyOwned;
        this.OptOut = optOut;
        this.Distance = distance;
    }

    public string Id { get; }
    public string RulePayload { get; }
    public TransferInventorySnapshot Inventory { get; }
    public bool LocallyOwned { get; }
    public bool OptOut { get; }
    public double Distance { get; }
}

public sealed class CleanupInput
{
    public CleanupInput(
        ClassificationTaxonomy taxonomy,
        ICategoryAnswers answers,
        IEnumerable<CleanupChest> chests,
        Func<string, int>? categorySize = null,
        bool mucAvailable = false,
        Func<string, TransferItemIdentity, bool>? azuAllows = null,
        IEnumerable<Guid>? held = null,
        Func<TransferStack, IReadOnlyList<FacetEvidence>>? instanceFacets = null)
    {
        this.Taxonomy = taxonomy ?? throw new ArgumentNullException(nameof(taxonomy));
        this.Answers = answers ?? throw new ArgumentNullException(nameof(answers));
        // ToArray reads the sequence once, so a lazy or changing enumerable gives one snapshot
        // that the checks below and the Chests list share.
        this.Chests = Array.AsReadOnly((chests ?? throw new ArgumentNullException(nameof(chests))).ToArray());
        if (Chests.Any(x => x is null))
        {
            throw new ArgumentException("Null cleanup chest.");
        }

        // The comparison is ordinal, so ids that differ only in case, such as "A" and "a", count
        // as distinct.
        if (Chests.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != Chests.Count)
        {
            throw new ArgumentException("Duplicate cleanup chest id.");
        }

        // Stamp inventory ids are compared ordinally as well; for example, three chests stamped X,
        // Y and X give 2 distinct values against a count of 3, so the constructor throws.
        if (Chests.Select(x => x.Inventory.Stamp.InventoryId).Distinct(StringComparer.Ordinal).Count()
            != Chests.Count)
        {
            throw new ArgumentException("Two cleanup chests share one inventory.");
        }

        this.CategorySize = categorySize;
        this.MucAvailable = mucAvailable;
        this.AzuAllows = azuAllows;
        // The held ids are copied into a HashSet, so duplicates collapse, a null argument becomes
        // an empty set, and later changes to the caller's sequence do not reach Held.
        this.Held = new HashSet<Guid>(held ?? Array.Empty<Guid>());
        this.InstanceFacets = instanceFacets;
    }

    public ClassificationTaxonomy Taxonomy { get; }
    public ICategoryAnswers Answers { get; }
    public IReadOnlyList<CleanupChest> Chests { get; }
    public Func<string, int>? CategorySize { get; }
    public bool MucAvailable { get; }
    public Func<string, TransferItemIdentity, bool>? AzuAllows { get; }
    public IReadOnlyCollection<Guid> Held { get; }
    public Func<TransferStack, IReadOnlyList<FacetEvidence>>? InstanceFacets { get; }
}

public sealed class CleanupMove
{
    internal CleanupMove(
        string source,
        string destination,
        Guid handle,
        TransferItemIdentity identity,
        int units,
        int x,
        int y,
        Guid? merge,
        CleanupRoute route,
        CleanupKind kind,
        bool mergesPlanned = false)
    {
        // This constructor is internal and stores each value as given with no checks, unlike
        // CleanupChest and CleanupInput.
        this.MergesPlanned = mergesPlanned;
        this.SourceId = source;
        this.DestinationId = destination;
        this.Handle = handle;
        this.Identity = identity;
        this.Units = units;
        this.DestinationX = x;
        this.DestinationY = y;
        this.MergeHandle = merge;
        this.Route = route;
        this.Kind = kind;
    }

    public string SourceId { get; }
    public string DestinationId { get; }
    public Guid Handle { get; }
    public TransferItemIdentity Identity { get; }
    public int Units { get; }
    public int DestinationX { get; }
    public int DestinationY { get; }
    public Guid? MergeHandle { get; }
    public CleanupRoute Route { get; }
    public CleanupKind Kind { get; }
    /// <summary>
    /// MergesPlanned defaults to false; TryMergeTarget hands it, MergeHandle and the planned cell
    /// to TransferGrid together with snapshots the caller supplies.
    /// </summary>
    public bool MergesPlanned { get; }

    /// <summary>The adapter asks for the merge target at move time from the planned
    /// placement's data.</summary>
    public bool TryMergeTarget(
        TransferInventorySnapshot source,
        TransferInventorySnapshot destination,
        out Guid? merge) =>
        TransferGrid.TryMergeTarget(
            this.MergesPlanned,
            this.MergeHandle,
            source,
            this.Handle,
            destination,
            this.DestinationX,
            this.DestinationY,
            out merge);
}

public sealed class CleanupRemainder
{
    internal CleanupRemainder(
        string source,
        Guid handle,
        TransferItemIdentity identity,
        int units,
        CleanupReason reason,
        string? destination)
    {
        // Values are stored unchecked; DestinationId is the only nullable field here.
        this.SourceId = source;
        this.Handle = handle;
        this.Identity = identity;
        this.Units = units;
        this.Reason = reason;
        this.DestinationId = destination;
    }

    public string SourceId { get; }
    public Guid Handle { get; }
    public TransferItemIdentity Identity { get; }
    public int Units { get; }
    public CleanupReason Reason { get; }
    public string? DestinationId { get; }
}

public sealed class CleanupPlan
{
    internal CleanupPlan(
        string stamp,
        bool pending,
        IReadOnlyList<CleanupMove> moves,
        IReadOnlyList<CleanupRemainder> remainders,
        int skipped)
    {
        // The move and remainder lists are stored by reference, not copied, so the plan exposes
        // the same collections its builder passed in.
        this.PolicyStamp = stamp;
        this.CategoriesPending = pending;
        this.Moves = moves;
        this.Remainders = remainders;
        this.SkippedChests = skipped;
    }

    public string PolicyStamp { get; }
    public bool CategoriesPending { get; }
    public IReadOnlyList<CleanupMove> Moves { get; }
    public IReadOnlyList<CleanupRemainder> Remainders { get; }
    public int SkippedChests { get; }
}
