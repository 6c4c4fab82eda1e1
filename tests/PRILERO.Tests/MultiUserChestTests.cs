using PRILERO.Cleanup;
using PRILERO.Example;
using PRILERO.Interface;
using PRILERO.Vendor.MultiUserChest;
using UnityEngine;
using Xunit;

/// <summary>Moves into and out of chests another peer owns, through the bundled MultiUserChest copy or the standalone one,
/// played through the start. In one process ZDO.SetOwner(99) makes a chest peer 99's; the routed RPC stand-in reaches
/// only this session, so the test plays peer 99 by hand from the calls sent to it.</summary>
public sealed class MultiUserChestTests : StartedGame
{
    readonly List<(long target, string method, ZPackage args)> sent = new();

    string Log => output.ToString();

    /// <summary>Starts the world, keeps the calls sent to other sessions, and gives Lumber the materials rule as a player does.</summary>
    void StartOn(string world)
    {
        Start(world);
        ZRoutedRpc.instance.m_elsewhere = (target, method, args) => sent.Add((target, method, args));
        Play("open Lumber", "click PRILERO", "click " + Texts.Get("prilero_category_materials"), "close");
    }

    ZDO Zdo(string chest) => game.Chests.First(x => x.m_name == chest).GetComponent<ZNetView>().GetZDO();

    Inventory Chest(string name) => game.Chests.First(x => x.m_name == name).GetInventory();

    /// <summary>Bjorn, peer 99, is in the world; his character publishes his item format, or none.</summary>
    static void Peer(int? format)
    {
        var body = new GameObject("Bjorn");
        body.SetActive(false);
        body.AddComponent<Player>().m_playerName = "Bjorn";
        body.SetActive(true);
        ZDO zdo = body.GetComponent<ZNetView>().GetZDO();
        zdo.SetOwner(99);
        if (format != null) zdo.Set(MucRoute.FormatKeyName, format.Value);
    }

    /// <summary>Plays the owner of the chest on the last request sent to peer 99: for the moment of the call this session
    /// owns the chest (or, when refusing, does not), and the answer comes back here.</summary>
    void Owner(ZDO chest, bool take = true)
    {
        var (target, method, args) = sent[^1];
        Assert.Equal(99, target);
        if (take) chest.SetOwner(ZDOMan.GetSessionID());
        ZRoutedRpc.instance.Deliver(ZRoutedRpc.instance.m_id, method, args.ReadZDOID(), args.ReadPackage());
        chest.SetOwner(99);
    }

    [Fact]
    public void CleanupAndStashMoveThroughRequestsToTheOwnerAndARefusalIsRefunded()
    {
        StartOn("world.json");
        Assert.Contains("PRILERO's MultiUserChest: active. In use: PRILERO's MultiUserChest; item format 0.6.2 (with cheated flag).", Log);
        Peer(2);
        ZDO lumber = Zdo("Lumber"), smithy = Zdo("Smithy");
        long here = lumber.GetOwner();

        // Into peer 99's Lumber: the wood leaves Workshop with the request and arrives once the owner has added it.
        lumber.SetOwner(99);
        Play("prilero cleanup", "wait 0.2");
        Assert.Equal((0, 40), (Count(Chest("Workshop"), "Wood"), Count(Chest("Lumber"), "Wood")));
        Owner(lumber);
        Play("wait 1");
        Assert.Contains("Cleanup moved 10 Wood via MultiUserChest (MucAdd, arrived).", Log);
        Assert.Equal(50, Count(Chest("Lumber"), "Wood"));

        // Out of peer 99's Smithy into our Lumber: nothing changes until the owner removes the copper and answers.
        lumber.SetOwner(here);
        smithy.SetOwner(99);
        Play("prilero cleanup", "wait 0.2");
        Assert.Equal(6, Count(Chest("Smithy"), "Copper"));
        Owner(smithy);
        Play("wait 1");
        Assert.Contains("Cleanup moved 6 Copper via MultiUserChest (MucRemove, arrived).", Log);
        Assert.Equal((0, 6), (Count(Chest("Smithy"), "Copper"), Count(Chest("Lumber"), "Copper")));

        // A stash into peer 99's Lumber: the first request is refused (Lumber is not the answering session's) and its
        // stone given back; the next is taken.
        lumber.SetOwner(99);
        smithy.SetOwner(here);
        Inventory own = game.Player.GetInventory();
        ItemDrop.ItemData wood = own.GetAllItems().First(x => x.m_dropPrefab.name == "Wood");
        own.MoveItemToThis(own, wood, wood.m_stack, 1, 0);
        Play("key Period", "wait 0.2");
        Assert.Equal(0, Count(own, "Stone"));
        Owner(lumber, take: false);
        Play("wait 1");
        Assert.Contains("MultiUserChest: refunded by MultiUserChest", Log);
        Assert.Equal(20, Count(own, "Stone"));
        Owner(lumber);
        Play("wait 1");
        Assert.Contains("Stash stored 9 Resin via MultiUserChest (arrived).", Log);
        Assert.Equal((0, 9), (Count(own, "Resin"), Count(Chest("Lumber"), "Resin")));
    }

    [Fact]
    public void APeerThatPublishesNoFormatIsProbedAndSettledFromItsAnswer()
    {
        StartOn("world.json");
        Peer(null);
        Play("wait 1.5");
        var (target, method, args) = sent.Single();
        Assert.Equal((99L, "MUC_RequestItemRemove", ZDOID.None), (target, method, args.ReadZDOID()));
        int id = args.ReadPackage().ReadInt();

        // Bjorn's copy writes the older layout: it refuses the probe and hands its item back without the cheated byte.
        var answer = new ZPackage();
        answer.Write(id); answer.Write(false); answer.Write(0); answer.Write(false); answer.Write(true);
        answer.Write("Wood"); answer.Write(1); answer.Write(100f); answer.Write(0); answer.Write(0); answer.Write(1); answer.Write(0);
        answer.Write(0L); answer.Write(""); answer.Write(0); answer.Write(false); answer.Write(0);
        ZRoutedRpc.instance.Deliver(99, "MUC_RequestItemRemoveResponse", ZDOID.None, answer);
        Assert.Contains("PRILERO's MultiUserChest: player Bjorn (peer 99) publishes no item format; their MultiUserChest copy answered in the older format (without cheated flag)", Log);

        // Moves into Bjorn's chests now go to him, written in his layout.
        Zdo("Lumber").SetOwner(99);
        Play("prilero cleanup", "wait 0.2");
        (target, method, args) = sent[^1];
        Assert.Equal((99L, "MUC_RequestItemAdd"), (target, method));
        args.ReadZDOID();
        ZPackage request = args.ReadPackage();
        using (PeerFormat.For(99)) Assert.Equal(10, ItemRequest.Read(request).Item.m_stack);
        Assert.Equal(request.Size(), request.GetPos());
    }

    [Fact]
    public void WithTheStandaloneModNamedTheBundledCopyStepsAsideAndMovesGoThroughTheStandaloneOne()
    {
        StartOn("Worlds/MultiUserChest.json");
        Assert.Contains("PRILERO's MultiUserChest: stepped aside for com.maxsch.valheim.MultiUserChest. In use: MultiUserChest; item format 0.6.2 (with cheated flag).", Log);
        Assert.False(BundledCopy.Active);
        ZDO lumber = Zdo("Lumber");
        lumber.SetOwner(99);
        Play("prilero cleanup", "wait 0.2");
        Assert.Contains("other players' chests through MultiUserChest.", Log);
        Owner(lumber);
        Play("wait 1");
        Assert.Contains("Cleanup moved 10 Wood via MultiUserChest (MucAdd, arrived).", Log);
    }
}
