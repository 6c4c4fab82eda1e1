/*
 * Drives AssignmentExchange and the stage codec in memory, with no game started. Run builds an
 * exchange whose work runs synchronously. The first test feeds a server's assignment wire text
 * through AssignmentEnvelopeReceiver into a client exchange, then into RetainedCategoryAnswers.
 * The second round-trips a ServerStageReport through ServerStageCodec and ServerStageReceiver.
 */
using PRILERO.Core.Classification;
using PRILERO.Core.Policy;
using Xunit;

public class AssignmentTests
{
    const string Session = "0123456789abcdef0123456789abcdef";

    /// <summary>Runs one exchange in step: the first tick starts the work, the second takes its result.</summary>
    static AssignmentExchange Run(bool server, CategoryPolicy policy, ClassifiedCatalog classified = null, string wire = "")
    {
        // The runner calls the work at once and returns an already completed task, so the second
        // Tick finds the result ready without any waiting.
        var exchange = new AssignmentExchange((work, _) => Task.FromResult(work()));
        exchange.BeginSession(true);
        exchange.SetInputs(server, ClassificationTests.Catalog, policy, classified, wire);
        exchange.Tick();
        exchange.Tick();
        return exchange;
    }

    [Fact]
    public void ServerAssignmentsReachTheClientsAnswers()
    {
        var catalog = ClassificationTests.Catalog;
        var policy = ClassificationTests.Policy("<assignment match=\"exact\" selector=\"Wood\"><add category=\"valuables\"/></assignment>",
            "<category id=\"valuables\" displayName=\"Valuables\"/>");
        // Only the server side gets a classified catalog built from the policy; the client below
        // is given just the wire text.
        var server = Run(true, policy, ClassificationPipeline.Build(catalog, ClassificationRuleSet.FromPolicy(policy)));
        var receiver = new AssignmentEnvelopeReceiver();
        Assert.True(receiver.Receive(AssignmentEnvelope.Encode(Session, 1, server.Current!.Wire)));
        // A second envelope with the same session and sequence 1 is refused even though its
        // payload differs, so receiver.Payload still holds the server's text for the client run.
        Assert.False(receiver.Receive(AssignmentEnvelope.Encode(Session, 1, "")));
        var client = Run(false, policy, null, receiver.Payload);
        Assert.Equal(server.Current.Snapshot.Fingerprint, client.Current!.Snapshot.Fingerprint);
        var answers = new RetainedCategoryAnswers();
        answers.SetScope(7, policy.Fingerprint);
        // Answers were scoped to 7, so offering them with 8 is reported late and not taken;
        // offering them with 7 replaces the held set.
        Assert.Equal(CategoryAnswerUpdate.RejectedLate, answers.Accept(client.Current.Snapshot, catalog, 8));
        Assert.Equal(CategoryAnswerUpdate.Replaced, answers.Accept(client.Current.Snapshot, catalog, 7));
        Assert.True(answers.CategoriesReady);
        Assert.Contains(answers.Resolve("Wood").Memberships, x => x.Category == "valuables");
        // SwordIron is the catalog's only sword, so weapons.swords has exactly one member.
        Assert.Equal(1, answers.MemberCount("weapons.swords"));

        // A client whose policy differs from the server's refuses the wire text.
        var other = Run(false, ClassificationTests.Policy(""), null, receiver.Payload);
        // A fault leaves Current null, so callers see no snapshot rather than one built under the
        // wrong policy.
        Assert.True(other.Faulted);
        Assert.Null(other.Current);
    }

    [Fact]
    public void StageStateRoundTripsAndForeignTextIsRefused()
    {
        // Only the second stage fact fails; it carries the text and 90, and its position is
        // reported as ServerStage.Sources after decoding.
        var report = ServerStageReport.Of(false, new StageFacts(true), new StageFacts(false, "reader broke", 90), new StageFacts(false), new StageFacts(false));
        var state = report.ToState(Session, 3, 1000);
        var text = ServerStageCodec.Encode(state);
        Assert.Equal(ServerStageCodec.DecodeResult.Decoded, ServerStageCodec.TryDecode(text, out var decoded, out _));
        // The retry time is the failure's 90 added to the 1000 passed to ToState: 1000 + 90 =
        // 1090.
        Assert.Equal((ServerStageCondition.Failed, ServerStage.Sources, "reader broke", 1090L, 3L),
            (decoded.Condition, decoded.Stage, decoded.Failure, decoded.RetryAtUnixSeconds, decoded.Sequence));
        // A different version prefix on otherwise valid text is reported as UnknownVersion, not
        // Malformed.
        Assert.Equal(ServerStageCodec.DecodeResult.UnknownVersion, ServerStageCodec.TryDecode("yss9:" + text[5..], out _, out _));
        // Turning the ":3:" field into ":0:" makes the text Malformed rather than decoded.
        Assert.Equal(ServerStageCodec.DecodeResult.Malformed, ServerStageCodec.TryDecode(text.Replace(":3:", ":0:"), out _, out _));
        var receiver = new ServerStageReceiver();
        Assert.True(receiver.Receive(text, Session));
        // After sequence 3 has been taken, a report with the lower sequence 2 is refused.
        Assert.False(receiver.Receive(ServerStageCodec.Encode(report.ToState(Session, 2, 1000)), Session));
    }
}
