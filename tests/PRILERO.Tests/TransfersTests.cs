/*
 * Tests the transfer planners against the small World fixture. It covers ranking destination
 * chests for an item, deciding whether a re-sort is worth doing, and planning cleanup and stash
 * moves with their remainders. It also covers explaining a placement, summarising a run, watching
 * a store-key arrival, and the versioned rule envelope that chests hold. Each test builds fresh
 * stacks and inventories, so their Guid handles never collide between tests.
 */
using PRILERO.Core.Classification;
using PRILERO.Core.Transfers;
using Xunit;
using static World;

public class TransfersTests
{
    /// <summary>
    /// All three eligibility flags are true, so only the rules decide the ranking.
    /// </summary>
    static DestinationCandidate Chest(string id, ChestRules rules) => new(id, rules, new DestinationEligibility(true, true, true));

    [Fact]
    public void RoutingRanksNonOverflowThenPriorityThenMatchThenSmallerCategory()
    {
        // "never" is missing from the expected ranking because its Never list names Iron, and
        // "wood" is missing because materials.wood does not cover Iron.
        var chests = new[]
        {
            Chest("overflow", Rules(["materials"], priority: 9, overflow: true)), Chest("broad", Rules(["materials"])),
            Chest("metal", Rules(["materials.metal"])), Chest("always", Rules(null, always: ["Iron"], priority: 2)),
            Chest("never", Rules(["materials"], never: ["Iron"], priority: 5)), Chest("wood", Rules(["materials.wood"])),
            Chest("anything", Rules([])), Chest("holder", new ChestRules(Taxonomy, ChestRuleState.Unconfigured, existingItemFallback: true)),
        };
        var iron = Ready.Resolve("Iron");
        // The last argument gives a size for each category: 10 for materials and 3 for every other
        // one.
        var ranked = DestinationRouting.Rank(iron, "Iron", chests, null, Taxonomy, x => x == "materials" ? 10 : 3);
        // "always" leads with priority 2, ahead of the priority-0 chests. "overflow" comes after
        // every non-overflow chest despite priority 9. The unconfigured holder comes last, and
        // only through the existing-item fallback.
        Assert.Equal(["always", "metal", "broad", "anything", "overflow", "holder"], ranked.Select(x => x.Candidate.Id));
        Assert.Same(chests[2], ranked[1].Candidate);
        Assert.Equal((AcceptanceMatch.Category, 0, "materials.metal"), (ranked[1].Match, ranked[1].Generality, ranked[1].Category));
        Assert.True(ranked[5].ExistingItemFallback);
        // Generality counts the levels from the matched category down to the item's own.
        Assert.Equal(1, DestinationRouting.Rank(iron, "Iron", [chests[1]], null, Taxonomy).Single().Generality);
        // ExactOnly keeps only chests whose Always list names the item.
        Assert.Equal(["always"], DestinationRouting.ExactOnly("Iron", chests).Select(x => x.Candidate.Id));
    }

    [Fact]
    public void ResortIsBetterOnlyInAStrictlyBetterChest()
    {
        var iron = Ready.Resolve("Iron");
        // The first rules are the chest the item sits in now and the second are the candidate.
        // Moving from materials to materials.metal is a strictly better match.
        Assert.True(CleanupPlanner.ResortStillBetter(iron, "Iron", Rules(["materials"]), Rules(["materials.metal"]), null, Taxonomy));
        Assert.False(CleanupPlanner.ResortStillBetter(iron, "Iron", Rules(["materials.metal"]), Rules(["materials"]), null, Taxonomy));
        // An equal match is not enough, which keeps items from moving back and forth between
        // equally good chests.
        Assert.False(CleanupPlanner.ResortStillBetter(iron, "Iron", Rules(["materials"]), Rules(["materials"]), null, Taxonomy));
        // Even with no classification, higher priority on an equally exact Always rule counts as
        // better.
        Assert.True(CleanupPlanner.ResortStillBetter(null, "Iron", Rules(null, always: ["Iron"]), Rules(null, always: ["Iron"], priority: 1), null, Taxonomy));
    }

    [Fact]
    public void CleanupMovesStacksFromUnruledAndRejectingChestsIntoTheChestThatTakesThem()
    {
        var stone = Stack("Stone", 1, 4);
        // The box has an empty payload, so it has no rules. The wood chest rejects Iron, and the
        // metal chest starts empty with room.
        var chests = new[]
        {
            new CleanupChest("box", "", Inventory("box", 4, Stack("Iron", 0, 10), stone), true),
            new CleanupChest("wood", Payload(["materials.wood"]), Inventory("wood", 4, Stack("Iron", 0, 5)), true),
            new CleanupChest("metal", Payload(["materials.metal"]), Inventory("metal", 4), true),
        };
        var plan = CleanupPlanner.Plan(new CleanupInput(Taxonomy, Ready, chests));
        // The moves are sorted by source, so the test does not depend on the order in which the
        // planner emits them.
        Assert.Equal([("box", "metal", 10, CleanupKind.Unruled), ("wood", "metal", 5, CleanupKind.Rejected)],
            plan.Moves.Select(x => (x.SourceId, x.DestinationId, x.Units, x.Kind)).OrderBy(x => x.SourceId));
        var left = Assert.Single(plan.Remainders);
        // Stone is in the misc category and no chest takes it, so it stays with NoDestination.
        Assert.Equal((stone.Handle, RunReason.NoDestination), (left.Handle, left.Reason));
    }

    static (StashInput Input, TransferStack Iron, TransferStack Wood, TransferStack Kept) Stash()
    {
        TransferStack iron = Stack("Iron", 0, 10), wood = Stack("Wood", 1, 3), kept = Stack("Iron", 2, 7);
        // Cell 2 is protected, so the 7 Iron in that cell must not be stashed.
        var player = Inventory("player", 4, [2], iron, wood, kept);
        var chests = new[]
        {
            new StashChest("metal", Payload(["materials.metal"]), Inventory("metal", 4), true),
            new StashChest("box", "", Inventory("box", 4, Stack("Wood", 0, 1)), true),
        };
        return (new StashInput(Taxonomy, Ready, player, chests), iron, wood, kept);
    }

    [Fact]
    public void StashStoresIntoTheRuledChestAndTheHolderButNotFromAProtectedCell()
    {
        var (input, iron, wood, _) = Stash();
        var plan = StashPlanner.Plan(input);
        // Wood goes to the unruled box only as a Holder, because the box already holds Wood. The
        // protected Iron appears neither in the moves nor in the remainders.
        Assert.Equal([(iron.Handle, "metal", StashTier.Ruled, 10), (wood.Handle, "box", StashTier.Holder, 3)],
            plan.Moves.Select(x => (x.Handle, x.DestinationId, x.Tier, x.Units)));
        Assert.Empty(plan.Remainders);
    }

    [Fact]
    public void StashLeavesWhatAFullRuledChestCannotTakeForWantOfRoom()
    {
        TransferStack iron = Stack("Iron", 0, 10);
        // Width 1 and height 1 give a single cell, and Wood already fills it. The whole 10-unit
        // stack stays with NoCapacity.
        var chests = new[] { new StashChest("metal", Payload(["materials.metal"]), Inventory("metal", 1, Stack("Wood", 0, 1)), true) };
        var left = Assert.Single(StashPlanner.Plan(new StashInput(Taxonomy, Ready, Inventory("player", 4, iron), chests)).Remainders);
        Assert.Equal((iron.Handle, 10, RunReason.NoCapacity), (left.Handle, left.Units, left.Reason));
    }

    [Fact]
    public void ExplainerNamesTheChosenChestAndWhy()
    {
        var (input, iron, _, kept) = Stash();
        // chestName turns chest ids into display names. The category name "Metal" in the summary
        // comes from the taxonomy.
        var said = PlacementExplainer.Stash(input, iron.Handle, chestName: x => x == "metal" ? "Metal chest" : x);
        Assert.Equal((PlacementOutcome.Goes, "metal", PlacementBasis.Category), (said.Outcome, said.ChosenId, said.Basis));
        Assert.Equal("Iron → Metal chest: category Metal", said.Summary);
        Assert.Equal(PlacementOutcome.Kept, PlacementExplainer.Stash(input, kept.Handle).Outcome);
    }

    [Fact]
    public void ReportSummarisesMovedRemainingAndUnreadable()
    {
        var report = RunReport.ForCleanup();
        report.Moved(5, item: "Iron", stack: Guid.NewGuid(), destination: "metal");
        report.Remain(RunReason.NoCapacity, "Stone");
        report.Remain(RunReason.ChestUnreadable);
        // A '|' separates the singular from the plural form.
        var texts = new Dictionary<string, string>
        {
            ["prilero_result_summary"] = "{parts}", ["prilero_result_moved"] = "Moved {stacks} ({items})",
            ["prilero_result_stacks"] = "{count} stack|{count} stacks", ["prilero_result_items"] = "{count} item|{count} items",
            ["prilero_result_stays_place"] = "{count} stays: {reason}|{count} stay: {reason}", ["prilero_reason_no_room"] = "no room",
            ["prilero_result_unreadable"] = "{count} unreadable",
        };
        // The summary parts are joined with " · ", and a Remain call without a count counts as one
        // stack.
        Assert.Equal("Moved 1 stack (5 items) · 1 stays: no room · 1 unreadable", Say(report.Summary(), texts));
        Assert.Equal([(ResultKind.Moved, null), (ResultKind.Remaining, RunReason.NoCapacity), (ResultKind.Remaining, RunReason.ChestUnreadable)],
            report.Detail().Lines.Select(x => (x.Kind, x.Reason)));
    }

    [Fact]
    public void StoreKeyWatchWaitsThroughAnUnreadableCountForTheArrival()
    {
        var watch = new StoreKeyWatch();
        watch.Stored("wood chest", "Wood", 10, 5, false, Guid.NewGuid(), 0);
        Assert.False(watch.Observe(1, (_, _) => null));
        // Observe returns false while the count is unreadable (null). The later count of 15 is 10
        // more than the 5 given to Stored, and all 10 units are reported as moved.
        Assert.True(watch.Observe(2, (_, _) => 15));
        Assert.Equal((10, 0), (watch.Report.MovedUnits, watch.Report.Unconfirmed));
    }

    [Fact]
    public void PolicyEnvelopeRoundTripsAndRefusesAStaleEdit()
    {
        var stored = ContainerPolicyEnvelope.Serialize(3, Rules(["materials.metal"], always: ["Stone"]));
        var read = ContainerPolicyEnvelope.Read(stored, Taxonomy);
        Assert.Equal((ContainerPolicyReadState.Supported, 3UL, "Stone"), (read.State, read.Revision, read.Rules.Includes.Single()));
        var edit = new ChestRuleEdit(["materials.wood"], [], []);
        // The first argument is the payload the chest holds now and the second is the one the
        // editor read. When they match, the edit goes through and the revision rises from 3 to 4.
        Assert.Equal(TransferRefusal.None, ContainerPolicyEnvelope.TryEdit(stored, stored, Taxonomy, edit, out var updated));
        Assert.True(ContainerPolicyEnvelope.TryRevision(updated, out var revision) && revision == 4);
        // The chest now holds revision 4 while the editor still holds 3, so the edit is refused
        // and no payload is produced.
        Assert.Equal(TransferRefusal.PolicyChanged, ContainerPolicyEnvelope.TryEdit(updated, stored, Taxonomy, edit, out var stale));
        Assert.Null(stale);
        // An envelope with a revision but no rules reads as Unsupported.
        Assert.Equal(ContainerPolicyReadState.Unsupported, ContainerPolicyEnvelope.Read("{\"revision\":1}", Taxonomy).State);
    }
}
