/*
 * Covers each part of a rule write without a network: the asking peer's tracker starts and settles
 * writes, the codec encodes and decodes requests and replies, the owner's Decide picks an outcome
 * from a view of the chest, Effect turns a settled write into record and message actions, and Rate
 * limits requests per sender. Filter answers layered over category facts and the Azu compatibility
 * assessment are checked alongside.
 */
using PRILERO.Core.Classification;
using PRILERO.Core.Transfers;
using Xunit;

public class RuleWriteTests
{
    /// <summary>
    /// Peer ids: Owner owns the chest and Player sends requests.
    /// </summary>
    const long Owner = 7, Player = 42;

    [Fact]
    public void RemoteEditIsDecidedWrittenAnsweredAndSettled()
    {
        var tracker = new RuleWriteTracker<int>();
        var write = tracker.Start(1, Owner, RuleWriteKind.Edit, "old", "new", false, 3, 0);
        // The request goes through an encode and decode round trip before the owner decides on it.
        Assert.True(RuleWriteCodec.TryDecode(RuleWriteCodec.Encode(RuleWriteRequest.WriteRule(write.RequestId, Player, write.Before, write.Value)), out var request));

        // The stored payload equals the request's before value "old", so the owner writes "new".
        var result = RuleWriteOwner.Decide(request, new RuleWriteOwnerView(true, true, true, true, true, "old", false));
        Assert.True(result.Write);
        Assert.Equal("new", result.Payload);

        Assert.True(RuleWriteCodec.TryDecodeReply(RuleWriteCodec.EncodeReply(request.RequestId, RuleWriteOutcome.Accepted), out ulong id, out var outcome));
        // A reply from the owner the write targets settles it with no retry.
        var settled = tracker.Reply(Owner, id, outcome, Owner, 1, out var retry);
        Assert.Null(retry);
        Assert.Equal(RuleWriteOutcome.Accepted, settled.Value.Outcome);
        var effect = RuleWriteEffect.Of(settled.Value);
        Assert.True(effect.Record && effect.ClearMessage && effect.MessageKey == null);
        // Accepted but not yet seen here: the chest stays blocked until the new value arrives.
        Assert.True(tracker.Blocking(1));
        // Once the predicate reports the value seen here, Step settles nothing more and the chest
        // is no longer blocked.
        Assert.Empty(tracker.Step(2, w => true));
        Assert.False(tracker.Blocking(1));
    }

    [Fact]
    public void StaleBeforeIsRefusedAndTheUndoRecordDropped()
    {
        var request = RuleWriteRequest.WriteRule(1, Player, "seen", "restored");
        // The stored "newer" differs from the "seen" value the requester had, so nothing is
        // written and the outcome is Changed.
        var result = RuleWriteOwner.Decide(request, new RuleWriteOwnerView(true, true, true, true, true, "newer", false));
        Assert.False(result.Write);
        Assert.Equal(RuleWriteOutcome.Changed, result.Outcome);

        var tracker = new RuleWriteTracker<int>();
        var write = tracker.Start(1, Owner, RuleWriteKind.Undo, "seen", "restored", false, 0, 0);
        // An undo that comes back Changed drops its undo record and gives the undo-changed
        // message.
        var effect = RuleWriteEffect.Of(tracker.Reply(Owner, write.RequestId, result.Outcome, Owner, 1, out _).Value);
        Assert.True(effect.DropRecord);
        Assert.Equal("prilero_edit_undo_changed", effect.MessageKey);
    }

    [Fact]
    public void OwnerRefusesBeforeLookingAtTheRule()
    {
        var request = RuleWriteRequest.SetCleanupOptOut(1, Player, true);
        // Each view flag is turned off on its own: the second gives NotOwner, the fourth NoAccess
        // and the fifth Busy.
        Assert.Equal(RuleWriteOutcome.NotOwner, RuleWriteOwner.Decide(request, new RuleWriteOwnerView(true, false, true, true, true, "", false)).Outcome);
        Assert.Equal(RuleWriteOutcome.NoAccess, RuleWriteOwner.Decide(request, new RuleWriteOwnerView(true, true, true, false, true, "", false)).Outcome);
        Assert.Equal(RuleWriteOutcome.Busy, RuleWriteOwner.Decide(request, new RuleWriteOwnerView(true, true, true, true, false, "", false)).Outcome);
        var done = RuleWriteOwner.Decide(request, new RuleWriteOwnerView(true, true, true, true, true, "", false));
        // With every check passing, an opt-out request writes the opt-out.
        Assert.True(done.Write && done.OptOut);
    }

    [Fact]
    public void MalformedRequestsAndRepliesAreRefused()
    {
        byte[] good = RuleWriteCodec.Encode(RuleWriteRequest.SetCleanupOptOut(5, Player, true));
        Assert.True(RuleWriteCodec.TryDecode(good, out _));
        // Exact length is required: one byte short or one byte extra is refused.
        Assert.False(RuleWriteCodec.TryDecode(good[..^1], out _));
        Assert.False(RuleWriteCodec.TryDecode([.. good, 0], out _));
        byte[] badBool = (byte[])good.Clone();
        // The last byte of an opt-out request holds its bool, and 2 is neither false nor true.
        badBool[^1] = 2;
        Assert.False(RuleWriteCodec.TryDecode(badBool, out _));
        byte[] rule = RuleWriteCodec.Encode(RuleWriteRequest.WriteRule(5, Player, "a", "b"));
        rule[18] = 0xFF; rule[19] = 0xFF; rule[20] = 0xFF; rule[21] = 0x7F;
        Assert.False(RuleWriteCodec.TryDecode(rule, out _));
        Assert.False(RuleWriteCodec.TryDecode(null, out _));
        byte[] reply = RuleWriteCodec.EncodeReply(5, RuleWriteOutcome.Busy);
        // NoAnswer is what the tracker settles on timeout, and a reply carrying it is refused.
        reply[9] = (byte)RuleWriteOutcome.NoAnswer;
        Assert.False(RuleWriteCodec.TryDecodeReply(reply, out _, out _));
    }

    [Fact]
    public void TrackerFollowsANewOwnerIgnoresStrangersAndTimesOut()
    {
        var tracker = new RuleWriteTracker<int>();
        var write = tracker.Start(1, Owner, RuleWriteKind.CleanupOptOut, "", "", true, 0, 0);
        // Only one write per chest at a time; a second cannot start while this one waits.
        Assert.False(tracker.CanStart(1));
        // A reply from peer 99, which is not the target, is ignored.
        Assert.Null(tracker.Reply(99, write.RequestId, RuleWriteOutcome.Accepted, Owner, 1, out _));

        // NotOwner with a new owner 8 settles nothing and starts a retry to 8 under a new request
        // id, which replaces the tracked write.
        Assert.Null(tracker.Reply(Owner, write.RequestId, RuleWriteOutcome.NotOwner, 8, 1, out var retry));
        Assert.Equal(8, retry.Target);
        Assert.NotEqual(write.RequestId, retry.RequestId);
        Assert.Same(retry, tracker.For(1));

        Assert.Empty(tracker.Step(5, w => false));
        // The retry's clock starts at the reply time 1, so it times out at 1 + AnswerSeconds and
        // not at 5.
        var settled = Assert.Single(tracker.Step(1 + RuleWriteTracker<int>.AnswerSeconds, w => false));
        Assert.Equal(RuleWriteOutcome.NoAnswer, settled.Outcome);
        Assert.Equal("prilero_edit_unconfirmed", RuleWriteEffect.Of(settled).MessageKey);
        Assert.True(tracker.CanStart(1));
    }

    [Fact]
    public void RateRefusesABurstPerSenderAndRefills()
    {
        var rate = new RuleWriteRate();
        // Burst requests pass at time 0 and the next is refused, while another sender keeps its
        // own allowance; after 1 / PerSecond seconds one more passes.
        for (int i = 0; i < RuleWriteRate.Burst; i++) Assert.True(rate.Allow(Player, 0));
        Assert.False(rate.Allow(Player, 0));
        Assert.True(rate.Allow(Player + 1, 0));
        Assert.True(rate.Allow(Player, 1 / RuleWriteRate.PerSecond));
    }
}

public class ContainerFilterAnswersTests
{
    /// <summary>
    /// Fixed facts: only Wood resolves, to material, and Generation can be bumped to show a change.
    /// </summary>
    sealed class Facts : ICategoryAnswers
    {
        public long Generation { get; set; } = 1;
        public bool CategoriesReady => true;
        public ClassificationResult Resolve(string prefab) => prefab == "Wood"
            ? new ClassificationResult("Wood", "material", false, true, false, false, null,
                [new MembershipEvidence("material", "test", "made of wood")], [])
            : null;
    }

    [Fact]
    public void FilterCategoriesJoinTheAnswersAndPendingHoldsReadiness()
    {
        var facts = new Facts();
        var filters = ContainerFilterSet.From([(new ContainerTypeInfo("Woodbox", "Wood box", "woodbox"), (IReadOnlyCollection<string>)["Wood"])], 2);
        var layers = new ContainerFilterAnswers();

        // The last argument is false here and true for pending below.
        var answers = layers.Over(facts, filters, false);
        Assert.True(answers.CategoriesReady);
        // Filter categories follow the base memberships: Wood gains store.woodbox after material.
        Assert.Equal(["material", "store.woodbox"], answers.Resolve("Wood").Memberships.Select(x => x.Category));
        Assert.Null(answers.Resolve("Stone"));
        // The same inputs give back the same layer object.
        Assert.Same(answers, layers.Over(facts, filters, false));

        long before = answers.Generation;
        facts.Generation++;
        // The layer's generation follows the base facts, so a change below is seen above.
        Assert.NotEqual(before, answers.Generation);
        // Pending hides readiness and carries a generation of its own.
        var pending = layers.Over(facts, filters, true);
        Assert.False(pending.CategoriesReady);
        Assert.NotEqual(answers.Generation, pending.Generation);
    }
}

public class AzuCompatibilityTests
{
    /// <summary>
    /// Builds an assembly shape from expected implementers, the expected TryStore calls, a pickup
    /// shape and the expected sink callers plus any extra ones.
    /// </summary>
    static AzuAssemblyShape Shape(IEnumerable<string> missing, AzuMethodShape pickup, params string[] extraSinks)
        => new(missing, AzuStoreCompatibility.ExpectedImplementers,
            new AzuMethodShape("TryStore", [AzuStoreCompatibility.HaveItem, AzuStoreCompatibility.CanItemBeStored, "AzuAutoStore.Util.InventoryMove::MoveStack"]),
            pickup, AzuStoreCompatibility.ExpectedSinkCallers.Concat(extraSinks));

    [Fact]
    public void ProblemsLandInTheirSectionAndTogetherAreCheck()
    {
        // Nothing missing, no pickup shape and one extra sink caller.
        var shape = Shape([], null, "AzuAutoStore.New::Store");
        var result = AzuStoreCompatibility.Assess(shape, null);
        // Rules and empty chests still pass; without a pickup shape, pickup fails and the extra
        // caller is reported as a new write path.
        Assert.True(result.Rules && result.EmptyChests);
        Assert.False(result.Pickup);
        Assert.Equal(["AzuAutoStore.New::Store"], result.NewWritePaths);
        // Every section of the assessment, with write paths prefixed, must match Check's list in
        // any order.
        var all = result.Whole.Concat(result.EmptyChestProblems).Concat(result.PickupProblems).Concat(result.Notes)
            .Concat(result.NewWritePaths.Select(x => "New write path: " + x));
        Assert.Equal(AzuStoreCompatibility.Check(shape).OrderBy(x => x), all.OrderBy(x => x));

        // A missing Container::Awake alone makes the rules fail.
        Assert.False(AzuStoreCompatibility.Assess(Shape(["Container::Awake"], null), null).Rules);
    }
}
