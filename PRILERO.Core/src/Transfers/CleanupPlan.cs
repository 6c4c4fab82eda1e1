/*
 * Defines what goes into and comes out of a cleanup planning pass, plus one cache the planner
 * consults. CleanupInput checks and copies the taxonomy, answers, chests and limits. It also
 * builds a ChestTakes from the takes callback, which remembers, per chest and merge key, whether a
 * chest refuses giving up a stack. A pass produces a CleanupPlan of CleanupMove and
 * CleanupRemainder records under a policy stamp. A CleanupMove can recheck its planned merge
 * against fresh snapshots through TransferGrid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Transfers
{
    /// <summary>Tracks which chests a cleanup may not take from.</summary>
    internal sealed class ChestTakes
    {
        /// <summary>
        /// Callback that says whether a chest gives up a stack. When it is null, Refuses answers
        /// false for everything and caches nothing.
        /// </summary>
        private readonly Func<string, TransferStack, bool> takes;
        /// <summary>
        /// Keyed by chest id. An entry holds a grid built from the first inventory passed for that
        /// id, so later snapshots of the same chest are not consulted for the grid.
        /// </summary>
        private readonly Dictionary<string, Chest> chests
            = new Dictionary<string, Chest>(StringComparer.Ordinal);

        internal ChestTakes(Func<string, TransferStack, bool> takes)
        {
            this.takes = takes;
        }

        /// <summary>
        /// Whether the chest refuses taking this stack, one answer per
        /// chest and merge key for the whole pass.
        /// </summary>
        internal bool Refuses(
            string chestId,
            TransferInventorySnapshot inventory,
            TransferStack stack)
        {
            if (this.takes == null)
            {
                return false;
            }
            if (!this.chests.TryGetValue(chestId, out Chest chest))
            {
                this.chests.Add(chestId, chest = new Chest(inventory));
            }
            // Answers are cached per merge key, not per stack. Two stacks that share a key both
            // get whichever answer was computed first.
            string key = stack.MergeKey;
            if (chest.Refused.TryGetValue(key, out bool refuses))
            {
                return refuses;
            }
            // A refusal needs two things: the chest's grid must find the key at the stack's
            // maximum size, and the callback must say no. If TryFind fails, && short-circuits and
            // the callback is never asked.
            refuses = chest.Grid.TryFind(
                          key,
                          stack.MaximumStack,
                          out _,
                          out _,
                          out _,
                          out _)
                      && !this.takes(chestId, stack);
            chest.Refused.Add(key, refuses);
            return refuses;
        }

        /// <summary>
        /// Per-chest state: a grid built once from the inventory snapshot, plus the merge keys
        /// already decided for that chest.
        /// </summary>
        private sealed class Chest
        {
            internal readonly TransferGrid Grid;
            internal readonly Dictionary<string, bool> Refused
                = new Dictionary<string, bool>(StringComparer.Ordinal);

            internal Chest(TransferInventorySnapshot inventory)
            {
                this.Grid = new TransferGrid(inventory, false);
            }
        }
    }


    public sealed class CleanupChest
    {
        public string Id { get; }
        public string RulePayload { get; }
        public TransferInventorySnapshot Inventory { get; }
        public bool LocallyOwned { get; }
        public bool OptOut { get; }
        public double Distance { get; }
        public OwnerMucState OwnerMuc { get; }

        public ContainerFilter Filter { get; }

        /// <summary>One scene chest, already resolved and rated.</summary>
        public CleanupChest(
            string id,
            string rulePayload,
            TransferInventorySnapshot inventory,
            bool locallyOwned,
            bool optOut = false,
            double distance = 0.0,
            OwnerMucState ownerMuc = OwnerMucState.Usable,
            ContainerFilter filter = null)
        {
            this.Filter = filter;
            // The id is canonicalized here, so CleanupInput's duplicate-id check compares
            // canonical forms, not the raw strings callers passed.
            this.Id = TransferCanonical.Text(id, 256, false);
            this.RulePayload = rulePayload
                ?? throw new ArgumentNullException(nameof(rulePayload));
            this.Inventory = inventory
                ?? throw new ArgumentNullException(nameof(inventory));
            // Rejects NaN and negative distances; positive infinity is accepted.
            if (double.IsNaN(distance) || distance < 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(distance));
            }
            this.LocallyOwned = locallyOwned;
            this.OptOut = optOut;
            this.Distance = distance;
            this.OwnerMuc = ownerMuc;
        }
    }


    public sealed class CleanupInput
    {
        public ClassificationTaxonomy Taxonomy { get; }
        public ICategoryAnswers Answers { get; }
        public IReadOnlyList<CleanupChest> Chests { get; }
        public Func<string, int> CategorySize { get; }
        public bool MucAvailable { get; }
        public Func<string, TransferItemIdentity, bool> AzuAllows { get; }
        public IReadOnlyCollection<Guid> Held { get; }
        public Func<TransferStack, IReadOnlyList<FacetEvidence>> InstanceFacets { get; }
        public CategoryWaitState CategoriesWait { get; }
        /// <summary>No more chests are measured than this.</summary>
        public int MaximumChests { get; }
        /// <summary>No more stacks are classified outside the chests.</summary>
        public int MaximumSources { get; }

        public Action<string, double> Timed { get; }
        public Func<string, TransferStack, bool> Takes { get; }

        /// <summary>Refusals remembered, shared across the planning passes.</summary>
        internal ChestTakes TakesCheck { get; }

        public CleanupInput(
            ClassificationTaxonomy taxonomy,
            ICategoryAnswers answers,
            IEnumerable<CleanupChest> chests,
            Func<string, int> categorySize = null,
            bool mucAvailable = false,
            Func<string, TransferItemIdentity, bool> azuAllows = null,
            IEnumerable<Guid> held = null,
            Func<TransferStack, IReadOnlyList<FacetEvidence>> instanceFacets = null,
            Action<string, double> timed = null,
            Func<string, TransferStack, bool> takes = null,
            CategoryWaitState categoriesWait = CategoryWaitState.Loading,
            int maximumChests = CleanupPlanner.MaximumChests,
            int maximumSources = CleanupPlanner.DefaultSources)
        {
            // Limits below one are refused. Larger ones are clamped to the planner's ceilings, so
            // a request above CleanupPlanner.MaximumChests becomes that maximum.
            if (maximumChests < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumChests));
            }
            if (maximumSources < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumSources));
            }
            this.MaximumChests = Math.Min(maximumChests, CleanupPlanner.MaximumChests);
            this.MaximumSources = Math.Min(maximumSources, CleanupPlanner.MaximumSources);
            this.InstanceFacets = instanceFacets;
            this.Timed = timed;
            this.Takes = takes;
            // Built from the same callback as Takes and held by this input. Refusal answers
            // therefore persist for as long as the same input is reused across passes.
            this.TakesCheck = new ChestTakes(takes);
            this.CategoriesWait = categoriesWait;
            this.Taxonomy = taxonomy
                ?? throw new ArgumentNullException(nameof(taxonomy));
            this.Answers = answers
                ?? throw new ArgumentNullException(nameof(answers));
            // The sequence is enumerated once into an array. Later changes to the caller's
            // collection do not reach this input.
            this.Chests = Array.AsReadOnly(
                (chests ?? throw new ArgumentNullException(nameof(chests)))
                    .ToArray());
            // The null check runs first because the distinctness checks below read each chest's Id
            // and Inventory.
            if (this.Chests.Any(x => x == null))
            {
                throw new ArgumentException("Null cleanup chest.");
            }
            if (this.Chests.Select(x => x.Id).Distinct(
                    StringComparer.Ordinal).Count() != this.Chests.Count)
            {
                throw new ArgumentException("Duplicate cleanup chest id.");
            }
            // Inventory ids, compared ordinally, must also be unique, so two entries with
            // different chest ids still cannot point at one inventory.
            if (this.Chests.Select(x => x.Inventory.Stamp.InventoryId)
                    .Distinct(StringComparer.Ordinal)
                    .Count() != this.Chests.Count)
            {
                throw new ArgumentException(
                    "Two cleanup chests share one inventory.");
            }
            this.CategorySize = categorySize;
            this.MucAvailable = mucAvailable;
            this.AzuAllows = azuAllows;
            // Copied into a set: duplicate handles collapse, and null means nothing is held.
            this.Held = new HashSet<Guid>(held
                ?? Array.Empty<Guid>());
        }
    }


    public sealed class CleanupMove
    {
        public string SourceId { get; }
        public string DestinationId { get; }
        public Guid Handle { get; }
        public TransferItemIdentity Identity { get; }
        public int Units { get; }
        public int DestinationX { get; }
        public int DestinationY { get; }
        public Guid? MergeHandle { get; }
        public MoveRoute Route { get; }
        public CleanupKind Kind { get; }
        /// <summary>
        /// Passed with MergeHandle to TransferGrid.TryMergeTarget. It is false unless the planner
        /// sets it.
        /// </summary>
        public bool MergesPlanned { get; }

        internal CleanupMove(
            string source,
            string destination,
            Guid handle,
            TransferItemIdentity identity,
            int units,
            int x,
            int y,
            Guid? merge,
            MoveRoute route,
            CleanupKind kind,
            bool mergesPlanned = false)
        {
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

        /// <summary>
        /// Delegates entirely to TransferGrid.TryMergeTarget. It supplies this move's planned-merge
        /// flag and handle, its own item handle and destination cell, and the source and
        /// destination snapshots the caller provides.
        /// </summary>
        public bool TryMergeTarget(
            TransferInventorySnapshot source,
            TransferInventorySnapshot destination,
            out Guid? merge) => TransferGrid.TryMergeTarget(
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
        public string SourceId { get; }
        public Guid Handle { get; }
        public TransferItemIdentity Identity { get; }
        public int Units { get; }
        public RunReason Reason { get; }
        /// <summary>
        /// Null unless the caller names a destination for this remainder.
        /// </summary>
        public string DestinationId { get; }

        internal CleanupRemainder(
            string source,
            Guid handle,
            TransferItemIdentity identity,
            int units,
            RunReason reason,
            string destination = null)
        {
            this.SourceId = source;
            this.Handle = handle;
            this.Identity = identity;
            this.Units = units;
            this.Reason = reason;
            this.DestinationId = destination;
        }
    }


    /// <summary>One pass of the cleanup.</summary>
    public sealed class CleanupPlan
    {
        public string PolicyStamp { get; }
        public bool CategoriesPending { get; }
        public IReadOnlyList<CleanupMove> Moves { get; }
        public IReadOnlyList<CleanupRemainder> Remainders { get; }
        public int SkippedChests { get; }

        internal CleanupPlan(
            string stamp,
            bool pending,
            IReadOnlyList<CleanupMove> moves,
            IReadOnlyList<CleanupRemainder> remainders,
            int skipped)
        {
            // The lists are stored as given, without copying.
            this.PolicyStamp = stamp;
            this.CategoriesPending = pending;
            this.Moves = moves;
            this.Remainders = remainders;
            this.SkippedChests = skipped;
        }
    }
}
