/*
 * Checks chest rules from the default taxonomy. A ChestRules survives a ChestRuleCodec round trip
 * with the same fingerprint and is wrapped by ContainerPolicyEnvelope. ChestRuleEvaluator then
 * decides each item against TestAnswers built from one classification. A second test keeps rules
 * naming unknown categories as written and refuses another schema.
 */
using PRILERO.Core.Classification;
using PRILERO.Core.Transfers;
using Xunit;

/// <summary>Answers from one classification; Generation tells a pending set from a ready one.</summary>
sealed class TestAnswers(IReadOnlyDictionary<string, ClassificationResult> items, bool ready = true) : ICategoryAnswers
{
    /// <summary>
    /// Ready and pending answer sets report different generations, 1 and 2.
    /// </summary>
    public long Generation => ready ? 1 : 2;
    public bool CategoriesReady => ready;
    /// <summary>
    /// Returns the default for any prefab the classification does not hold.
    /// </summary>
    public ClassificationResult Resolve(string prefab) => items.GetValueOrDefault(prefab);
}

public class ChestRuleTests
{
    [Fact]
    public void CodecAndEvaluatorDecideEachItem()
    {
        var taxonomy = DefaultClassificationTaxonomy.Create();
        // Materials is the one category. The first list lets SwordIron in though it is no
        // material; the second keeps Stone out though it is one.
        var rules = new ChestRules(taxonomy, ChestRuleState.Configured, [new ClassificationFilterRule(taxonomy, ["materials"])], ["SwordIron"], ["Stone"]);
        Assert.Equal(rules.Fingerprint, ChestRuleCodec.Parse(ChestRuleCodec.Serialize(rules), taxonomy).Fingerprint);
        var payload = ContainerPolicyEnvelope.Serialize(1, rules);
        var items = ClassificationIndex.Build(ClassificationTests.Catalog, new ClassificationRuleSet(taxonomy), null, "salt", 100000, default, null).Items;
        var ready = new TestAnswers(items);
        var evaluator = new ChestRuleEvaluator();
        Assert.Equal(ChestRuleDecision.Accept, evaluator.Evaluate(payload, "Wood", taxonomy, ready));
        Assert.Equal(ChestRuleDecision.Accept, evaluator.Evaluate(payload, "SwordIron", taxonomy, ready));
        Assert.Equal(ChestRuleDecision.Reject, evaluator.Evaluate(payload, "Stone", taxonomy, ready));
        // CookedMeat is neither a material nor named, so it is rejected.
        Assert.Equal(ChestRuleDecision.Reject, evaluator.Evaluate(payload, "CookedMeat", taxonomy, ready));
        // An empty payload means the chest has no rule at all.
        Assert.Equal(ChestRuleDecision.NoRule, evaluator.Evaluate("", "Wood", taxonomy, ready));
        var pending = new TestAnswers(items, false);
        // While categories are pending, Wood, which only a category would admit, is rejected as
        // pending. SwordIron is named directly, so it is still accepted.
        Assert.Equal(ChestRuleDecision.RejectCategoriesPending, evaluator.Evaluate(payload, "Wood", taxonomy, pending));
        Assert.Equal(ChestRuleDecision.Accept, evaluator.Evaluate(payload, "SwordIron", taxonomy, pending));
        Assert.Equal(ChestRuleDecision.RejectUnreadable, evaluator.Evaluate("not a policy", "Wood", taxonomy, ready));
    }

    [Fact]
    public void RulesNamingUnknownCategoriesAreKeptAsTheyAre()
    {
        var taxonomy = DefaultClassificationTaxonomy.Create();
        var xml = "<chestRules schema=\"1\" state=\"configured\" priority=\"2\" overflow=\"false\" existingItemFallback=\"false\">" +
            "<rule><category id=\"materials\" /></rule><rule><category id=\"somemod.gems\" /></rule></chestRules>";
        var rules = ChestRuleCodec.Parse(xml, taxonomy);
        Assert.Equal(["somemod.gems"], rules.UnknownCategories);
        // Serialising gives back the exact input text, unknown category included.
        Assert.Equal(xml, ChestRuleCodec.Serialize(rules));
        Assert.Throws<ArgumentException>(() => ChestRuleCodec.Parse(xml.Replace("schema=\"1\"", "schema=\"9\""), taxonomy));
    }
}
