/*
 * Runs the cleanup planner once over a fixed, synthetic scenario, built entirely in memory. Plan
 * builds a four-item catalog and a classification index whose exact overrides pin each item to one
 * category. It then builds nine chests whose policies are serialized by the local Il helper, and
 * passes them with a fixed category-answer source to CleanupPlanner.Plan. Chest and Identity turn
 * tuple stacks into transfer stacks, and Item builds the catalog facts the index reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using PRILERO.Core.Catalog;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Transfers;

public static class CleanupWarmup
{
    /// <summary>
    /// Category ids shared by the overrides and the chest policies; a chest only matches an item if
    /// both use the same id.
    /// </summary>
    private const string Metal = "materials.metal", Wood = "materials.wood", Swords = "weapons.swords", Food = "food.health";
    public static CleanupPlan Plan()
    {
        var taxonomy=DefaultClassificationTaxonomy.Create();
        // Each override replaces the item's computed categories with exactly one category, so
        // every item resolves to one known category no matter what the catalog facts imply.
        var index=ClassificationIndex.Build(CatalogSnapshot.Build([Item("WarmupCopper","Material"),Item("WarmupWood","Material"),Item("WarmupSword","OneHandedWeapon"),Item("WarmupBread","Consumable",30)],null,CancellationToken.None),new(taxonomy,[
            new("exact","WarmupCopper",OverrideOperation.Replace,new[]{Metal},null,null,null),
            new("exact","WarmupWood",OverrideOperation.Replace,new[]{Wood},null,null,null),
            new("exact","WarmupSword",OverrideOperation.Replace,new[]{Swords},null,null,null),
            new("exact","WarmupBread",OverrideOperation.Replace,new[]{Food},null,null,null)],"none"),null,"none",5000000,CancellationToken.None,null);
        // Distance equals the array position, and the call below reads chests[8] by index, so
        // reordering this array changes both the distances and which stack is held.
        var chests=new[]
        {
            Chest("unruled","",0,4,true,("WarmupCopper",20,50),("WarmupWood",30,50),("WarmupSword",1,1),("WarmupBread",5,10)),
            Chest("wood",Il([Wood],never:["WarmupBread"]),1,4,true,("WarmupCopper",10,50),("WarmupWood",40,50),("WarmupBread",2,10)),
            Chest("metal",Il([Metal]),2,4,true,("WarmupCopper",30,50)),
            Chest("metal-first",Il([Metal],2),3,4,true),
            Chest("metal-full",Il([Metal],3),4,1,true,("WarmupCopper",50,50)),
            Chest("swords",Il([Swords],filters:[("rarity",["unknown","magic"])]),5,4,true),
            Chest("food",Il([Food],always:["WarmupBread"]),6,4,false),
            Chest("overflow",Il([],overflow:true),7,4,true),
            Chest("held","",8,2,true,("WarmupWood",5,50))
        };
        // The predicate refuses only the sword for the overflow chest. The held list names the
        // first stack of the "held" chest.
        return CleanupPlanner.Plan(new(taxonomy,new Answers(index),chests,_=>1,true,
            (chest,item)=>chest!="overflow"||item.Prefab!="WarmupSword",
            [chests[8].Inventory.Stacks[0].Handle],_=>[],null,null,CategoryWaitState.Loading,CleanupPlanner.MaximumChests,CleanupPlanner.DefaultSources),
            new ChestRuleEvaluator(1024,131072));
        // Wraps one filter rule (categories plus optional dimension filters) with the always/never
        // lists, priority and overflow flag into a version-1 policy payload.
        string Il(string[] categories,int priority=0,bool overflow=false,string[]? always=null,string[]? never=null,(string Dimension,string[] Values)[]? filters=null)=>ContainerPolicyEnvelope.Serialize(1,new ChestRules(taxonomy,ChestRuleState.Configured,new[]{
            new ClassificationFilterRule(taxonomy,categories,(filters??[]).Select(x=>new KeyValuePair<string,IEnumerable<string>>(x.Dimension,x.Values)))},always,never,priority,overflow,false,null));
    }
    /// <summary>
    /// Slot numbers follow the order of the given stacks; a non-local chest is owned by
    /// another peer.
    /// </summary>
    private static CleanupChest Chest(string id,string payload,double distance,int width,bool local,params (string Prefab,int Amount,int Max)[] stacks)=>new(id,payload,
        new(new($"warmup:{id}",Guid.NewGuid(),0,0,local?0L:1L,(ushort)0,"warmup"),width,1,
        stacks.Select((s,x)=>new TransferStack(Guid.NewGuid(),x,0,s.Amount,s.Max,Identity(s.Prefab),false,true,s.Max>1?s.Prefab:null)),[]),
        local,false,distance,OwnerMucState.Usable,null);
    /// <summary>
    /// Every item gets the same identity except its prefab.
    /// </summary>
    private static TransferItemIdentity Identity(string prefab)=>new(prefab,"catalog",1,0,0,100,0,"",false,false,new Dictionary<string,string>(),"vanilla-v1",[]);
    /// <summary>
    /// Only the weapon type gets the "Swords" skill, and health is formatted invariantly, so 30
    /// becomes "30" under any culture.
    /// </summary>
    private static CatalogFact Item(string id,string type,double health=0)=>new(CatalogFactKind.Item,id,new Dictionary<string,string>{["type"]=type,["skill"]=type=="OneHandedWeapon"?"Swords":"None",["quest"]="False",["hasIcon"]="True",["value"]="0",["foodHealth"]=health.ToString(CultureInfo.InvariantCulture),["foodStamina"]="0",["foodEitr"]="0",["foodBurnTime"]="0",["consumeEffect"]="",["ammoType"]="",["buildTable"]=""});
    /// <summary>
    /// Answers a fixed generation, always reports categories ready, and resolves prefabs missing
    /// from the index to null.
    /// </summary>
    private sealed class Answers(ClassificationIndex index):ICategoryAnswers
    {
        public long Generation=>1;
        public bool CategoriesReady=>true;
        public ClassificationResult? Resolve(string prefab)=>index.Items.GetValueOrDefault(prefab);
    }
}
