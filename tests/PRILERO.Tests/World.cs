/*
 * Provides a tiny fixed world for the transfer tests. It has a four-category taxonomy, a category
 * source that knows three items, and builders for chest rules, stored payloads, stacks and
 * inventories. Tests combine these, for example Payload(["materials.metal"]) inside
 * Inventory("metal", 4), to make chests without a running game.
 */
using PRILERO.Core.Classification;
using PRILERO.Core.Messages;
using PRILERO.Core.Transfers;

/// <summary>A small base to plan in: three items with hand-built categories, rule payloads and inventories.</summary>
static class World
{
    /// <summary>
    /// The dotted ids place Metal and Wood one level under Materials, which is why the broad
    /// chest's Generality is 1 in TransfersTests.
    /// </summary>
    public static readonly ClassificationTaxonomy Taxonomy = new(new[]
    {
        new ClassificationCategory("misc", "Misc", 900), new ClassificationCategory("materials", "Materials", 1),
        new ClassificationCategory("materials.metal", "Metal", 2), new ClassificationCategory("materials.wood", "Wood", 3),
    });

    /// <summary>
    /// These answers report the categories as ready. Any prefab not listed here resolves to null.
    /// </summary>
    public static readonly Answers Ready = new(new()
    {
        ["Iron"] = Item("Iron", "materials", "materials.metal"),
        ["Wood"] = Item("Wood", "materials", "materials.wood"),
        ["Stone"] = Item("Stone", "misc"),
    });

    /// <summary>
    /// The last category given becomes the item's own category. Every listed category gets its own
    /// membership evidence.
    /// </summary>
    public static ClassificationResult Item(string prefab, params string[] categories) =>
        new(prefab, categories.Last(), false, true, false, false, null,
            categories.Select(x => new MembershipEvidence(x, "test", "given")), Array.Empty<FacetEvidence>());

    /// <summary>A configured chest rule: null categories gives no category rule (only Always), none at all takes anything.</summary>
    public static ChestRules Rules(string[] categories, string[] always = null, string[] never = null, int priority = 0, bool overflow = false) =>
        new(Taxonomy, ChestRuleState.Configured, categories == null ? null : new[] { new ClassificationFilterRule(Taxonomy, categories) },
            always, never, priority, overflow);

    /// <summary>
    /// Payloads are always serialized at revision 1.
    /// </summary>
    public static string Payload(string[] categories, string[] always = null, string[] never = null, int priority = 0) =>
        ContainerPolicyEnvelope.Serialize(1, Rules(categories, always, never, priority));

    /// <summary>
    /// Each stack gets a new Guid as its handle, and x is the stack's column in a one-row
    /// inventory.
    /// </summary>
    public static TransferStack Stack(string prefab, int x, int amount) =>
        new(Guid.NewGuid(), x, 0, amount, 50, new TransferItemIdentity(prefab, "catalog", 1, 0, 0, 100, 0, "", false, false,
            new Dictionary<string, string>(), "vanilla-v1", Array.Empty<byte>()), false, true, prefab);

    public static TransferInventorySnapshot Inventory(string id, int width, params TransferStack[] stacks) => Inventory(id, width, Array.Empty<int>(), stacks);

    /// <summary>
    /// The height is 1, so the width is the number of cells: Inventory("metal", 1, ...) holds a
    /// single stack.
    /// </summary>
    public static TransferInventorySnapshot Inventory(string id, int width, int[] protectedCells, params TransferStack[] stacks) =>
        new(new TransferInventoryStamp(id, Guid.NewGuid(), 0, 0, 0L, 0, "test"), width, 1, stacks, protectedCells);

    /// <summary>Draws a message from a few English texts; an unknown key shows as [key].</summary>
    public static string Say(object said, Dictionary<string, string> texts) => said switch
    {
        Message message => MessageFormat.Format(message, texts.GetValueOrDefault, null, null),
        MessageList list => MessageFormat.Format(list, texts.GetValueOrDefault, null, null),
        _ => null,
    };

    /// <summary>
    /// The ready flag defaults to true, so a test has to pass false to get answers whose categories
    /// are not ready.
    /// </summary>
    public sealed class Answers(Dictionary<string, ClassificationResult> items, bool ready = true) : ICategoryAnswers
    {
        /// <summary>
        /// The generation never changes, so nothing cached against it is ever marked stale.
        /// </summary>
        public long Generation => 1;
        public bool CategoriesReady => ready;
        public ClassificationResult Resolve(string prefab) => items.GetValueOrDefault(prefab);
    }
}
