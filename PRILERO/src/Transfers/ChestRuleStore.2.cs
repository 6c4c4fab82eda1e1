/*
 * Stores and edits a per-chest rule and a cleanup opt-out flag on the chest's network object
 * (ZDO), after deciding whether a container may carry a rule at all. Eligibility filters out
 * drawers from another mod, missing or invalid network views, tombstones, containers on characters
 * other than the local player, and containers with no recorded creator. The two edit paths require
 * an eligible chest, a living local player, ownership of the network view and both access gates,
 * then write the value and read it back to confirm. If reflection binding fails, View returns
 * null, so every container except an item drawer is reported Missing.
 */
namespace PRILERO.Transfers;

/// <summary>
/// Outcome of a rule read or edit; Policy is set only where a payload was parsed, and refusals
/// raised before parsing leave it null.
/// </summary>
internal sealed class ChestRuleResult
{
    internal PRILERO.Core.Transfers.TransferRefusal Reason { get; }
    internal string Message { get; }
    internal PRILERO.Core.Transfers.ContainerPolicyRead Policy { get; }
    internal bool Succeeded => Reason == PRILERO.Core.Transfers.TransferRefusal.None;

    internal ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal reason, string message,
        PRILERO.Core.Transfers.ContainerPolicyRead policy = null)
    {
        Reason = reason; Message = message; Policy = policy;
    }
}

internal sealed class ChestRuleStore
{
    /// <summary>
    /// Type name matched by IsRossDrawer against each class in a container's inheritance chain.
    /// </summary>
    private const string RossDrawerType = "DrawerComponent";
    // The two game members (Container.m_nview, Container.CheckAccess) are bound once at type initialisation; a failure leaves both null.
    private static readonly HarmonyLib.AccessTools.FieldRef<Container, ZNetView> ViewField;
    private static readonly System.Func<Container, long, bool> CheckAccess;
    /// <summary>
    /// Invoked at each read or edit, so the taxonomy in force at that moment is used rather than
    /// one fixed at construction.
    /// </summary>
    private readonly System.Func<PRILERO.Core.Classification.ClassificationTaxonomy> taxonomy;
    /// <summary>
    /// Checked only by TryEdit; Read and TrySetCleanupOptOut do not wait for it.
    /// </summary>
    private readonly System.Func<bool> policyReady;
    /// <summary>
    /// ZDO key of the opt-out flag; the rule payload itself lives under the container-policy key
    /// used in Payload and TryEdit.
    /// </summary>
    internal const string CleanupOptOutKey = "com.prisaro.prilero.cleanup-optout";
    // The reason the game members could not be bound; blank when they were.
    internal static string BindingFailure { get; } = "";

    /// <summary>
    /// Runs once before first use; any exception from either binding is caught so the type still
    /// loads, and BindingFailure records the exception type and message.
    /// </summary>
    static ChestRuleStore()
    {
        try
        {
            ViewField = HarmonyLib.AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
            var method = HarmonyLib.AccessTools.DeclaredMethod(typeof(Container), "CheckAccess",
                new[] { typeof(long) }) ?? throw new System.MissingMethodException("Container", "CheckAccess");
            CheckAccess = HarmonyLib.AccessTools.MethodDelegate<System.Func<Container, long, bool>>(method);
        }
        catch (System.Exception exception)
        {
            // Both are cleared even if the field bound successfully, so Bound is true only when
            // both bindings succeeded.
            ViewField = null; CheckAccess = null;
            BindingFailure = "Chest rules, stashing and cleanup are off: the game's Container.m_nview or Container.CheckAccess(long) could not be bound ("
                + exception.GetType().Name + ": " + exception.Message + "). Chests work as without PRILERO.";
        }
    }

    internal static bool Bound => ViewField != null && CheckAccess != null;

    /// <summary>
    /// Uses Unity's overloaded truth test, so a destroyed container counts as absent; when unbound
    /// it returns null and callers fall through to their empty defaults.
    /// </summary>
    internal static ZNetView View(Container container)
        => container && Bound ? ViewField(container) : null;

    /// <summary>
    /// Both delegates are required; a null one throws here rather than at first use.
    /// </summary>
    internal ChestRuleStore(System.Func<PRILERO.Core.Classification.ClassificationTaxonomy> taxonomy,
        System.Func<bool> policyReady)
    {
        this.taxonomy = taxonomy ?? throw new System.ArgumentNullException(nameof(taxonomy));
        this.policyReady = policyReady ?? throw new System.ArgumentNullException(nameof(policyReady));
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins; the drawer test needs no view, so
    /// drawers are reported as ItemDrawer even when binding failed.
    /// </summary>
    internal static RuleEligibility Eligibility(Container container)
    {
        if (container && IsRossDrawer(container))
        {
            return RuleEligibility.ItemDrawer;
        }

        var view = View(container);
        if (!container || !view || !view.IsValid() || view.GetZDO() == null || container.GetInventory() == null)
        {
            return RuleEligibility.Missing;
        }

        if (container.GetComponentInParent<TombStone>())
        {
            return RuleEligibility.Tombstone;
        }

        var character = container.GetComponentInParent<Character>();
        // A container under the local player's own character stays eligible; only other characters
        // refuse it.
        if (character && character != Player.m_localPlayer)
        {
            return RuleEligibility.OnCharacter;
        }

        // A creator id of 0, the default when the key is unset, is taken to mean the container was
        // not player-built.
        return view.GetZDO().GetLong(ZDOVars.s_creator, 0L) == 0L
            ? RuleEligibility.NotPlayerBuilt : RuleEligibility.Eligible;
    }

    // Resolved by name up the inheritance chain: the drawer type lives in another mod that is not referenced, and a subclass of the drawer
    // is still a drawer.
    internal static bool IsRossDrawer(Container container)
    {
        // The loop stops at Container itself, so only subclasses are examined; a class deriving
        // from DrawerComponent matches on the second step.
        for (var type = container.GetType(); type != null && type != typeof(Container); type = type.BaseType)
        {
            if (type.Name == RossDrawerType)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Eligible maps to empty text; Missing and any other value fall to the default message.
    /// </summary>
    internal static string Describe(RuleEligibility eligibility) => eligibility switch
    {
        RuleEligibility.Eligible => "",
        RuleEligibility.Tombstone => "Tombstones cannot have PRILERO rules.",
        RuleEligibility.ItemDrawer => "Item drawers use their own item assignment instead of a PRILERO rule.",
        RuleEligibility.NotPlayerBuilt => "Only player-built containers can have PRILERO rules.",
        RuleEligibility.OnCharacter => "Containers carried by a creature cannot have PRILERO rules.",
        _ => "This container is not available."
    };

    /// <summary>
    /// Parses whatever payload the chest holds; an absent key reads as an empty string and is
    /// passed to the parser as is.
    /// </summary>
    internal ChestRuleResult Read(Container container)
    {
        var eligibility = Eligibility(container);
        if (eligibility != RuleEligibility.Eligible)
        {
            return new ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal.Unavailable, Describe(eligibility));
        }

        var payload = Payload(container);
        return new ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal.None, "",
            PRILERO.Core.Transfers.ContainerPolicyEnvelope.Read(payload, taxonomy.Invoke()));
    }

    /// <summary>
    /// Yields an empty string when the view, its ZDO or the key is absent.
    /// </summary>
    internal static string Payload(Container container)
        => View(container)?.GetZDO()?.GetString("com.prisaro.prilero.container-policy", "") ?? "";


    // The cleanup opt-out: true means cleanup leaves this container alone.
    internal static bool CleanupOptOut(Container container)
        => View(container)?.GetZDO()?.GetBool(CleanupOptOutKey, false) ?? false;

    // The chest's own access rule for the given player, then the guard-stone gate.
    internal static bool HasAccess(Container container, Player player)
        => Bound
            && CheckAccess(container, player.GetPlayerID())
            && (!container.m_checkGuardStone
                || PrivateArea.CheckAccess(container.transform.position, 0f, false, false));

    // Sets or clears the cleanup opt-out; owner-only like TryEdit. Reading the flag back afterwards confirms the write.
    internal ChestRuleResult TrySetCleanupOptOut(Container container, bool optOut)
    {
        var eligibility = Eligibility(container);
        if (eligibility != RuleEligibility.Eligible)
        {
            return new ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal.Unavailable, Describe(eligibility));
        }

        var player = Player.m_localPlayer;
        if (!player || player.IsDead())
        {
            return new ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal.PlayerLocked, "No local player.");
        }

        // Eligibility already required a valid view, so view is non-null here; only the owner of
        // the network object may write it.
        var view = View(container);
        if (!view.IsOwner())
        {
            return new ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal.ContainerBusy,
                "Another player is using this chest. Change it after they close it.");
        }

        // Same gates as TryEdit except that the guard-stone check here is called without flash.
        if (!HasAccess(container, player))
        {
            return new ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal.AccessDenied, "You do not have access to this chest.");
        }

        view.GetZDO().Set(CleanupOptOutKey, optOut);
        // A read-back that differs from the requested value is reported as PolicyWriteFailed
        // instead of success.
        return CleanupOptOut(container) != optOut
            ? new ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal.PolicyWriteFailed,
                "The setting could not be confirmed. Reopen the chest to check it.")
            : new ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal.None,
                optOut ? "Cleanup leaves this container alone." : "Cleanup may take misplaced items out of this container.");
    }

    internal ChestRuleResult TryEdit(Container container, string expectedPayload,
        PRILERO.Core.Transfers.ChestRuleEdit edit)
    {
        // A null expected payload is a caller error and throws before any other check.
        if (expectedPayload == null) throw new System.ArgumentNullException(nameof(expectedPayload));
        var eligibility = Eligibility(container);
        if (eligibility != RuleEligibility.Eligible)
        {
            return new ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal.Unavailable, Describe(eligibility));
        }

        if (!policyReady())
        {
            return new ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal.Unavailable,
                "PRILERO is still loading its settings. Try again shortly.");
        }

        var player = Player.m_localPlayer;
        if (!player || player.IsDead())
        {
            return new ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal.PlayerLocked, "No local player.");
        }

        var view = View(container);
        // The ZDO is fetched before the ownership test but only written after all gates pass.
        var zdo = view.GetZDO();
        if (!view.IsOwner())
        {
            return new ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal.ContainerBusy,
                "Another player is using this chest. Edit its rule after they close it.");
        }

        // Bound is implied here because Eligibility returned Eligible, which needs a view; the
        // guard-stone check is written out so it can flash.
        if (!CheckAccess(container, player.GetPlayerID())
            || (container.m_checkGuardStone
                && !PrivateArea.CheckAccess(container.transform.position, 0f,
                flash: true, wardCheck: false)))
        {
            return new ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal.AccessDenied,
                "You do not have access to this chest.");
        }

        // The stored payload is re-read rather than taken from the caller; the caller's copy goes
        // in as expectedPayload so the envelope can detect a change made since the chest was
        // opened.
        var currentPayload = zdo.GetString("com.prisaro.prilero.container-policy", "");
        var taxonomy = this.taxonomy();
        var result = PRILERO.Core.Transfers.ContainerPolicyEnvelope.TryEdit(currentPayload, expectedPayload,
            taxonomy, edit, out var updatedPayload, out var editProblem);
        // On a stale expectation the current rule is returned, so the caller can show what
        // changed.
        if (result == PRILERO.Core.Transfers.TransferRefusal.StaleReceipt)
        {
            return new ChestRuleResult(result,
                "The rule changed since you opened it. Reopen it and try again.",
                PRILERO.Core.Transfers.ContainerPolicyEnvelope.Read(currentPayload, taxonomy));
        }

        if (result != PRILERO.Core.Transfers.TransferRefusal.None)
        {
            // Maps each edit problem to text; any other value falls to the version and
            // category-set message.
            var message = editProblem switch
            {
                PRILERO.Core.Transfers.ChestRuleEditProblem.RetiredTag =>
                    "A chosen category is no longer in this game's category set; reopen the chest and choose again. The rule was left unchanged.",
                PRILERO.Core.Transfers.ChestRuleEditProblem.PayloadTooLarge =>
                    "The rule is too large to store (too many items or filters); it was left unchanged.",
                PRILERO.Core.Transfers.ChestRuleEditProblem.UnreadableVersion =>
                    "This chest's rule can't be edited any more; clear it and set it again.",
                PRILERO.Core.Transfers.ChestRuleEditProblem.Untransportable =>
                    "The rule could not be stored (an invalid filter or value); it was left unchanged.",
                _ => "This chest has a rule from a different PRILERO version or category set; it was left unchanged."
            };
            return new ChestRuleResult(result, message,
                PRILERO.Core.Transfers.ContainerPolicyEnvelope.Read(currentPayload, taxonomy));
        }

        // Confirm the stored value by reading it back from the ZDO.
        zdo.Set("com.prisaro.prilero.container-policy", updatedPayload);
        var storedPayload = zdo.GetString("com.prisaro.prilero.container-policy", "");
        // Ownership is checked again after the write, and the read-back must match exactly
        // (ordinal); otherwise the result is PolicyWriteFailed with the policy actually stored.
        if (!view.IsOwner() || !System.StringComparer.Ordinal.Equals(storedPayload, updatedPayload))
        {
            return new ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal.PolicyWriteFailed,
                "The rule could not be confirmed. Reopen the chest to check it.",
                PRILERO.Core.Transfers.ContainerPolicyEnvelope.Read(storedPayload, taxonomy));
        }

        // An empty updated payload means the edit removed the rule.
        return new ChestRuleResult(PRILERO.Core.Transfers.TransferRefusal.None,
            updatedPayload.Length == 0 ? "Rule cleared." : "Rule saved.",
            PRILERO.Core.Transfers.ContainerPolicyEnvelope.Read(storedPayload, taxonomy));
    }
}
