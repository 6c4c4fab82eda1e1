using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using PRILERO.Cleanup;
using PRILERO.Configuration;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Transfers;
using PRILERO.Integrations;
using PRILERO.Transfers;

namespace PRILERO.Interface;

/// <summary>
/// Paints the chests a rule would take the asked-for things into, in the world itself.
///
/// Only on request, and always off with the panel. The scan is spread over frames, and
/// lit chests are painted again every half second.
/// </summary>
internal sealed class ChestHighlight
{
    internal const float Refresh = 0.5f;
    /// <summary>
    /// Caps how many chests are painted at once; chests past this are still found and listed, only
    /// not painted.
    /// </summary>
    internal const int MaximumLit = 32;
    /// <summary>
    /// Chests looked at per frame, so a request over many chests does not stall one frame.
    /// </summary>
    internal const int ChecksPerFrame = 16;
    /// <summary>
    /// Only the first 64 asked-for items take part, both in the request key and in the matching.
    /// </summary>
    internal const int MaximumItems = 64;

    private readonly ManualLogSource log;
    private bool probed;
    private bool supported;

    private readonly List<Container> queue = [];
    private readonly List<(Container Chest, GameObject Target)> lit = [];
    private float nextRefresh;

    internal bool Scanning => queue.Count > 0;

    /// <summary>Bumped whenever what the panel shows may have changed.</summary>
    internal int Revision { get; private set; }

    /// <summary>Every chest found to take what was asked for.</summary>
    internal readonly List<Container> Found = [];

    /// <summary>The kind that was asked for, or "" for none.</summary>
    internal string Category => category;

    /// <summary>Whether anything has been asked for.</summary>
    internal bool Active => key.Length > 0;

    private string category = "";
    private string key = "";
    private readonly List<string> items = [];

    /// <summary>Keeps the marking up while the panel is in use.</summary>
    private readonly HighlightLinger linger = new();

    internal ChestHighlight(ManualLogSource log)
    {
        this.log = log;
    }

    /// <summary>Whether the game offers the way to paint at all, asked once. When it does
    /// not, the panel still lists the matching chests.</summary>
    internal bool Supported
    {
        get
        {
            if (probed) return supported;
            probed = true;
            OptionalCapability probe = ChestHighlightCapability.Probe(
                new OptionalTypeResolver(name => name == "UnityEngine.GameObject"
                    ? typeof(GameObject)
                    : typeof(WearNTear).Assembly.GetType(name, throwOnError: false)
                      ?? HarmonyLib.AccessTools.TypeByName(name)));
            supported = probe.Supported;
            if (!supported)
                log.LogWarning("Chest highlight turned off; the rule panel still lists matching chests. "
                    + probe.Witness);
            return supported;
        }
    }

    /// <summary>
    /// Starts looking for the chests that take <paramref name="wanted"/>, or the kind
    /// <paramref name="focus"/> names. Asking again with the same request keeps going
    /// rather than starting over.
    /// </summary>
    internal void Request(string focus, IReadOnlyList<string> wanted, bool rescan = false)
    {
        focus ??= "";
        wanted ??= [];
        // The key joins the kind and the items with newlines, for example kind "ore" with items
        // "a","b" gives "ore\na\nb".
        string next = focus + "\n" + string.Join("\n", wanted.Take(MaximumItems));
        if (!rescan && next == key)
        {
            // The same request only keeps going while it is still scanning or still held; an
            // expired one starts over.
            if (Scanning || linger.On(Time.unscaledTime))
            {
                linger.Hold();
                return;
            }
        }
        Clear();
        var me = Player.m_localPlayer;
        var settings = Plugin.Instance?.Settings;
        // Everything was cleared just above, so an empty or unusable request leaves nothing
        // marked.
        if (!me || settings == null || (focus.Length == 0 && wanted.Count == 0)) return;

        category = focus;
        key = next;
        items.AddRange(wanted.Take(MaximumItems));
        long cost = UiCost.Start();
        // Bounded, so one request never queues more than 256 chests.
        queue.AddRange(CleanupRunner.Nearby(me, settings.EffectiveCleanupRange, null).Take(256));
        UiCost.Stop("highlight scene query", cost);
        // Taken from the end, so reversed to look at them in the order found.
        queue.Reverse();
        // Holds the marking from the start, so Update's check on the linger does not drop the new
        // scan at once.
        linger.Hold();
        Revision++;
    }

    /// <summary>Lets the highlight go after <paramref name="seconds"/>.</summary>
    internal void Release(float seconds)
    {
        linger.Release(Time.unscaledTime, seconds);
    }

    internal void Clear()
    {
        Expire();
        queue.Clear();
        Found.Clear();
        items.Clear();
        category = key = "";
        linger.End();
        Revision++;
    }

    private void Expire()
    {
        for (int i = 0; i < lit.Count; i++) Reset(lit[i].Target);
        lit.Clear();
    }

    internal bool Lit => lit.Count > 0;

    internal void Update()
    {
        if (lit.Count == 0 && queue.Count == 0) return;
        float now = Time.unscaledTime;
        var plugin = Plugin.Instance;
        // A lapsed hold, a missing player or a missing plugin all end the marking in the same way.
        if (!linger.On(now) || !Player.m_localPlayer || plugin == null)
        {
            // The panel has gone: the work is dropped and nothing keeps answering.
            queue.Clear();
            Expire();
            Revision++;
            return;
        }

        for (int handled = 0; handled < ChecksPerFrame && queue.Count > 0; handled++)
        {
            // Taken from the end so each removal is cheap; the earlier reverse keeps the order
            // found.
            var chest = queue[^1];
            queue.RemoveAt(queue.Count - 1);
            // Even a chest that is filtered out changes the count, so the panel always
            // learns that the scan reached its end.
            if (queue.Count == 0) Revision++;
            if (!chest || !Takes(plugin, chest)) continue;
            Found.Add(chest);
            // Reading Supported here asks the game once, on the first match, rather than at
            // construction.
            if (lit.Count < MaximumLit && Supported)
            {
                var target = Target(chest);
                lit.Add((chest, target));
                Paint(target);
            }
            Revision++;
        }

        // Painting is repeated every half second, and not at all once it has been turned off.
        if (now < nextRefresh || !supported) return;
        nextRefresh = now + Refresh;
        // Walks backwards so removing a chest or building that was destroyed does not skip the
        // next entry.
        for (int i = lit.Count - 1; i >= 0 && supported; i--)
        {
            if (!lit[i].Chest || !lit[i].Target) lit.RemoveAt(i);
            else Paint(lit[i].Target);
        }
    }

    private bool Takes(Plugin plugin, Container chest)
    {
        string payload = ChestRuleStore.Payload(chest);
        // A chest with no rule is never a match.
        if (payload.Length == 0) return false;
        var taxonomy = plugin.RuleTaxonomy;
        // With items asked for, a chest counts when it could accept any one of them.
        var asked = plugin.CategoryAnswers;
        // Without the category answers, the item list is ignored and the kind alone decides.
        if (items.Count > 0 && asked != null)
        {
            foreach (string item in items)
                if (plugin.RuleEvaluator.CouldAccept(payload, item, taxonomy, asked)) return true;
            return false;
        }
        var read = plugin.RuleEvaluator.Read(payload, taxonomy);
        return RuleText.TakesCategory(read.Rules, taxonomy, category);
    }

    private static GameObject Target(Container chest)
    {
        // Paints the whole building piece the chest is part of, when there is one, so the visible
        // piece lights up.
        var parent = chest.GetComponentInParent<WearNTear>();
        return parent ? parent.gameObject : chest.gameObject;
    }

    /// <summary>Warm gold.</summary>
    private static readonly Color Gold = new(1f, 0.78f, 0.25f);

    private void Paint(GameObject target)
    {
        try
        {
            // Emission at 0.4 of the gold keeps the glow dimmer than the tint.
            MaterialMan.instance.SetValue(target, ShaderProps._EmissionColor, Gold * 0.4f, false);
            MaterialMan.instance.SetValue(target, ShaderProps._Color, Gold, false);
        }
        catch (Exception error) when (OptionalFailure.Recoverable(error))
        {
            Fail(error);
        }
    }

    private void Reset(GameObject target)
    {
        if (!target || !MaterialMan.instance) return;
        try
        {
            MaterialMan.instance.ResetValue(target, ShaderProps._Color);
            MaterialMan.instance.ResetValue(target, ShaderProps._EmissionColor);
        }
        catch (Exception error) when (OptionalFailure.Recoverable(error))
        {
            Fail(error);
        }
    }

    private void Fail(Exception error)
    {
        // The first failure alone logs and turns painting off; later ones are ignored.
        if (!supported) return;
        supported = false;
        log.LogWarning("Chest highlight turned off after " + error.GetType().Name + ": " + error.Message
            + "; the rule panel still lists matching chests.");
        // Tries to undo what is lit; a failure while resetting comes back here and stops at the
        // check above.
        Expire();
    }

    internal string Status()
    {
        return HighlightText.Status(Active, Found.Count, Lit, Scanning,
            Plugin.Instance?.Settings.EffectiveCleanupRange ?? 0f, category.Length == 0 && items.Count > 1);
    }

    internal IReadOnlyList<string> Chests(Func<Container, string> name)
    {
        // Only the ones still there.
        return Found.Where(x => (bool)x).Select(name).ToList();
    }
}
