/*
 * Checks three parts of shared rule templates: edits on a template list, the codec that turns
 * change requests and replies into bytes and back, and the server's decision on a share. Every
 * test starts from the Ores template and reads results from the returned outcome, list and
 * template.
 */
using PRILERO.Core.Templates;
using Xunit;

public class TemplatesTests
{
    static RuleTemplate Ores(string id = "ores") =>
        new(id, "Ores", 1, null, ["materials.metal"], ["Stone"], [], null, 2);

    [Fact]
    public void ListEditsKeepNamesUniqueAndRefuseAStaleRevision()
    {
        // Adding to an empty personal list succeeds, and Done is the flag for that.
        var added = TemplateList.Empty(TemplateListKind.Personal).Add(Ores());
        Assert.True(added.Done);
        // The names clash although the ids differ and the case differs, so name uniqueness ignores
        // case.
        Assert.Equal(TemplateOutcome.NameTaken, added.List.Add(Ores("other").With(name: "ORES")).Outcome);
        // After one add the list accepts seen: 1, so seen: 2 does not match the list and the
        // rename is refused with Changed.
        Assert.Equal(TemplateOutcome.Changed, added.List.Rename("ores", "Metals", seen: 2).Outcome);
        var renamed = added.List.Rename("ores", "Metals", seen: 1);
        // One accepted rename raises both the template's revision and the list's revision to 2.
        Assert.Equal(("Metals", 2UL, 2UL), (renamed.Template.Name, renamed.Template.Revision, renamed.List.Revision));
        // The delete still finds the template by the id "ores", so a rename changes the name and
        // keeps the id.
        Assert.Empty(renamed.List.Delete("ores").List.Templates);
    }

    [Fact]
    public void ChangeRequestAndReplyCrossTheWireUnchanged()
    {
        Assert.True(TemplateChangeCodec.TryDecode(TemplateChangeCodec.Encode(TemplateChangeRequest.Share(7, Ores())), out var request));
        Assert.Equal((7UL, TemplateOperation.Share, "Ores", "Stone"), (request.RequestId, request.Operation, request.Template.Name, request.Template.Includes.Single()));
        Assert.True(TemplateChangeCodec.TryDecode(TemplateChangeCodec.Encode(TemplateChangeRequest.Rename(8, "ores", 3, "Metals")), out var rename));
        Assert.Equal((TemplateOperation.Rename, "ores", 3UL, "Metals"), (rename.Operation, rename.Id, rename.Seen, rename.Name));
        Assert.True(TemplateChangeCodec.TryDecodeReply(TemplateChangeCodec.EncodeReply(new TemplateChangeReply(7, TemplateOutcome.NotAdmin, "", 0)), out var reply));
        Assert.Equal((7UL, TemplateOutcome.NotAdmin, ""), (reply.RequestId, reply.Outcome, reply.Id));
        // A hand-written byte string in the reply format fails to decode, so TryDecodeReply
        // returns false instead of throwing.
        Assert.False(TemplateChangeCodec.TryDecodeReply(System.Text.Encoding.UTF8.GetBytes("ytc1:7:999:-:0"), out _));
    }

    [Fact]
    public void ServerSharesOnlyForAnAdminAndStampsTheSender()
    {
        var server = TemplateList.Empty(TemplateListKind.Server);
        var share = TemplateChangeRequest.Share(1, Ores());
        // The third argument says whether the sender is an admin. A refusal hands back the very
        // same list instance.
        var refused = TemplateServerRules.Decide(server, share, false, "Eve", _ => 0);
        Assert.Equal(TemplateOutcome.NotAdmin, refused.Outcome);
        Assert.Same(server, refused.List);
        // The sender name "Ann\n" is stored as "Ann", and the new template starts at revision 1.
        var shared = TemplateServerRules.Decide(server, share, true, "Ann\n", _ => 0);
        Assert.Equal((TemplateOutcome.Done, "Ann", 1UL), (shared.Outcome, shared.Template.By, shared.Template.Revision));
        Assert.Equal(shared.Template.Id, TemplateServerRules.Reply(share, shared).Id);
    }
}
