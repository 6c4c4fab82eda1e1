using System;
using System.Text;
using HarmonyLib;
using PRILERO.Core.Classification;
using PRILERO.Core.Messages;
using PRILERO.Core.Transfers;
using PRILERO.Networking;

namespace PRILERO.Transfers;

/// <summary>Result of one reread-update-read chest-rule write.</summary>
sealed class ChestRuleResult
{
   internal TransferRefusal Reason {get;}
   internal Message Message {get;}
   internal ContainerPolicyRead Policy {get;}
   /// <summary>
   /// A handed-off request is not a success, so callers cannot mistake a send for a committed
   /// change.
   /// </summary>
   internal bool Succeeded => Reason == TransferRefusal.None && !Sent;
   /// <summary>True only when a remote-edit request was handed to the owner;
   /// nothing changed locally.</summary>
   internal bool Sent {get;}
   /// <summary>The sent request's exact new payload.</summary>
   internal string Value {get;} = "";
   ChestRuleResult(TransferRefusal reason, Message message, ContainerPolicyRead policy, bool sent = false, string value = "") {Reason=reason;Message=message;Policy=policy;Sent=sent;Value=value;}
   internal static ChestRuleResult Done(ContainerPolicyRead policy = null) => new(TransferRefusal.None, null, policy);
   internal static ChestRuleResult Sending(string value) => new(TransferRefusal.None, null, null, true, value);
   internal static ChestRuleResult Refused(TransferRefusal reason, Message message) => new(reason, message, null);
   internal static ChestRuleResult Refused(TransferRefusal reason, string key, ContainerPolicyRead policy = null) => new(reason, Message.Of(key), policy);
}

/// <summary>
/// Reads and writes the versioned policy envelope on eligible player-built
/// chests only. Every rule edit rereads the current bytes before applying,
/// so a stale copy cannot overwrite a newer one. A non-owning client sends
/// its exact next payload to the owner instead of writing the ZDO itself.
/// </summary>
sealed class ChestRuleStore
{
   /// <summary>
   /// Matched by simple type name on the class chain, so no reference to the drawer mod's assembly
   /// is needed.
   /// </summary>
   const string RossDrawerType = "DrawerComponent";
   internal const string CleanupOptOutKey = "com.prisaro.prilero.cleanup-optout";
   // Resolved once before any load-order snapshot or field reference uses
   // it; a Container without m_nview cannot throw at class initialization.
   static readonly AccessTools.FieldRef<Container, ZNetView> ViewField;
   static readonly System.Func<Container, long, bool> CheckAccess;
   readonly System.Func<ClassificationTaxonomy> taxonomy;
   readonly System.Func<bool> policyReady;
   internal static string BindingFailure {get;}

   /// <summary>
   /// Binding failures are caught here rather than rethrown, because an exception escaping a static
   /// constructor would make every later use of the type throw. On failure both delegates are null,
   /// Bound is false and BindingFailure holds the reason.
   /// </summary>
   static ChestRuleStore()
   {
      string failure = "";
      try
      {
         ViewField = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
         CheckAccess = AccessTools.MethodDelegate<System.Func<Container, long, bool>>(
            AccessTools.DeclaredMethod(typeof(Container), "CheckAccess", new[] {typeof(long)})
               ?? throw new MissingMethodException(nameof(Container), "CheckAccess"));
      }
      catch(System.Exception error)
      {
         ViewField = null;
         CheckAccess = null;
         failure = "Chest rules, stashing and cleanup are off: the game's Container.m_nview or "
                 + $"Container.CheckAccess(long) could not be bound ({error.GetType().Name}: {error.Message}). "
                 + "Chests work as without PRILERO.";
      }
      BindingFailure = failure;
   }

   /// <summary>True when both game entry points were bound; false means
   /// chest support is off.</summary>
   internal static bool Bound => ViewField != null && CheckAccess != null;
   /// <summary>
   /// Returns null while unbound or when the container is null or destroyed, so the field delegate
   /// is never called unbound.
   /// </summary>
   internal static ZNetView View(Container container)
      => Bound && container ? ViewField(container) : null;

   internal RuleWriteChannel Remote {get;set;}

   internal ChestRuleStore(System.Func<ClassificationTaxonomy> taxonomy, System.Func<bool> policyReady)
   {
      this.taxonomy = taxonomy ?? throw new ArgumentNullException(nameof(taxonomy));
      this.policyReady = policyReady ?? throw new ArgumentNullException(nameof(policyReady));
   }

   /// <summary>
   /// Check order decides the reported reason: drawers first, even without a valid view, then a
   /// missing view, ZDO or inventory, then tombstones, chests on another character, and chests
   /// whose creator is 0.
   /// </summary>
   internal static RuleEligibility Eligibility(Container container)
   {
      if(container && IsRossDrawer(container)) return RuleEligibility.ItemDrawer;
      var view = View(container);
      if(!view || !view.IsValid() || view.GetZDO() == null || container.GetInventory() == null)
         return RuleEligibility.Missing;
      if(container.GetComponentInParent<TombStone>()) return RuleEligibility.Tombstone;
      var owner = container.GetComponentInParent<Character>();
      // A container on the local player's own character is not refused here.
      if(owner && owner != Player.m_localPlayer) return RuleEligibility.OnCharacter;
      if(view.GetZDO().GetLong(ZDOVars.s_creator, 0) == 0) return RuleEligibility.NotPlayerBuilt;
      return RuleEligibility.Eligible;
   }

   internal static bool IsRossDrawer(Container container)
   {
      // Walks from the concrete type up to, but not including, Container.
      for(var type = container.GetType(); type != null && type != typeof(Container); type = type.BaseType)
         if(type.Name == RossDrawerType) return true;
      return false;
   }

   /// <summary>Reads the verified-or-absent policy; fails closed in place.</summary>
   internal ChestRuleResult Read(Container container)
   {
      // Reading checks eligibility only; it needs no access, ownership or ready policy.
      if(Eligibility(container) != RuleEligibility.Eligible) return Ineligible();
      return ChestRuleResult.Done(ContainerPolicyEnvelope.Read(Payload(container), taxonomy()));
   }

   static ChestRuleResult Ineligible()
      => ChestRuleResult.Refused(TransferRefusal.UnsupportedCapability, "prilero_edit_not_eligible");

   /// <summary>
   /// Empty when unbound, when the view or ZDO is missing, or when the key was never set.
   /// </summary>
   internal static string Payload(Container container)
      => View(container) is {} view ? view.GetZDO()?.GetString("com.prisaro.prilero.container-policy","") ?? "" : "";
   internal static bool CleanupOptOut(Container container)
      => View(container) is {} view && view.GetZDO()?.GetBool(CleanupOptOutKey) == true;

   // Owner identity and permitted-player state only; no guardstone check.
   internal static bool PrivacyAccess(Container container, long playerId)
      => Bound && CheckAccess(container, playerId);

   /// <summary>
   /// Adds the guardstone check only for containers that ask for it.
   /// </summary>
   internal static bool HasAccess(Container container, Player player)
      => Bound && CheckAccess(container, player.GetPlayerID())
       && (!container.m_checkGuardStone
          || PrivateArea.CheckAccess(container.transform.position, 0f, false, false));

   /// <summary>
   /// Flips only the cleanup opt-out, with the same access gate and owner-only
   /// write as a rule edit, and nothing else. The bit rides the ZDO itself,
   /// so it stays per-container instead of riding any snapshot.
   /// </summary>
   internal ChestRuleResult TrySetCleanupOptOut(Container container, bool optOut, int control = 0)
   {
      // Unlike rule edits, this does not wait for the policy to be ready.
      if(Eligibility(container) != RuleEligibility.Eligible) return Ineligible();
      var player = Player.m_localPlayer;
      if(!player || player.IsDead()) return ChestRuleResult.Refused(TransferRefusal.Disconnected, "prilero_edit_no_player");
      var view = View(container);
      // Access is checked before ownership, so a player without access never sends the owner a
      // request.
      if(!HasAccess(container, player)) return ChestRuleResult.Refused(TransferRefusal.AccessDenied, "prilero_edit_no_access");
      // The request carries only the wanted bit; both payload strings are empty.
      if(!view.IsOwner()) return SendRemote(container, RuleWriteKind.CleanupOptOut, "", "", optOut, control);
      view.GetZDO().Set(CleanupOptOutKey, optOut);
      Remote?.Forget(view.GetZDO().m_uid);
      // Read back, so a write that did not land reports unconfirmed instead of done.
      return CleanupOptOut(container) == optOut
         ? ChestRuleResult.Done()
         : ChestRuleResult.Refused(TransferRefusal.Unconfirmed, "prilero_edit_unconfirmed");
   }

   /// <summary>
   /// Applies one edit against the exactly-reread latest policy bytes: the
   /// expected payload shown to the player must still be the authority, the
   /// candidate is rebuilt and read back, and only then committed on the
   /// owner. A non-owner does not write another peer's ZDO; it sends the
   /// owner the same reread-validated request instead.
   /// </summary>
   internal ChestRuleResult TryEdit(Container container, string expectedPayload, ChestRuleEdit edit, int control = 0)
   {
      if(expectedPayload == null) throw new ArgumentNullException(nameof(expectedPayload));
      if(Writable(container, out bool local) is {} refused) return refused;
      var view = View(container);
      // Rereads the ZDO now instead of trusting the payload the player saw;
      // ContainerPolicyEnvelope.TryEdit compares the two.
      var current = view.GetZDO().GetString("com.prisaro.prilero.container-policy", "");
      // Fetched once, so the edit and every readback below use the same taxonomy.
      var currentTaxonomy = taxonomy();
      var status = ContainerPolicyEnvelope.TryEdit(current, expectedPayload, currentTaxonomy, edit, out var updated, out var problem);
      if(status == TransferRefusal.PolicyChanged)
         return ChestRuleResult.Refused(status, "prilero_edit_rule_changed", ContainerPolicyEnvelope.Read(current, currentTaxonomy));
      if(status != TransferRefusal.None)
      {
         var key = problem switch
         {
            ChestRuleEditProblem.UnknownCategory => "prilero_edit_unknown_category",
            ChestRuleEditProblem.TooLarge => "prilero_edit_too_large",
            ChestRuleEditProblem.RevisionExhausted => "prilero_edit_exhausted",
            ChestRuleEditProblem.Invalid => "prilero_edit_invalid",
            _ => "prilero_edit_other_version",
         };
         return ChestRuleResult.Refused(status, key, ContainerPolicyEnvelope.Read(current, currentTaxonomy));
      }
      // The request carries the reread bytes it was built on together with the computed next
      // payload.
      if(!local) return SendRemote(container, RuleWriteKind.Edit, current, updated, false, control);
      return Commit(view, updated, currentTaxonomy);
   }

   /// <summary>Commits an undo or redo walk entry, verified against the
   /// exactly-reread latest bytes so a concurrent save always wins.</summary>
   internal ChestRuleResult TryRestore(Container container, string expectedPayload, string previousPayload, bool redo, int control = 0)
   {
      if(expectedPayload == null) throw new ArgumentNullException(nameof(expectedPayload));
      if(previousPayload == null) throw new ArgumentNullException(nameof(previousPayload));
      if(Writable(container, out bool local) is {} refused) return refused;
      var view = View(container);
      var current = view.GetZDO().GetString("com.prisaro.prilero.container-policy", "");
      var currentTaxonomy = taxonomy();
      // Every restore failure is reported as stale authority, with the current policy.
      if(ContainerPolicyEnvelope.TryRestore(current, expectedPayload, previousPayload, out var restored) != TransferRefusal.None)
         return ChestRuleResult.Refused(TransferRefusal.PolicyChanged, redo ? "prilero_edit_redo_changed" : "prilero_edit_undo_changed", ContainerPolicyEnvelope.Read(current, currentTaxonomy));
      if(!local) return SendRemote(container, redo ? RuleWriteKind.Redo : RuleWriteKind.Undo, current, restored, false, control);
      return Commit(view, restored, currentTaxonomy);
   }

   /// <summary>The shared remote-request path: refused while the remote
   /// channel is unavailable.</summary>
   ChestRuleResult SendRemote(Container container, RuleWriteKind kind, string before, string value, bool optOut, int control)
   {
      // Matches both a null channel and an unavailable one.
      if(Remote is not {Available: true})
         return ChestRuleResult.Refused(TransferRefusal.Busy, "prilero_edit_chest_in_use");
      // Send returns null on success, otherwise the refusal message.
      var refused = Remote.Send(container, kind, before, value, optOut, control);
      return refused is null ? ChestRuleResult.Sending(value)
         : ChestRuleResult.Refused(TransferRefusal.Busy, refused);
   }

   internal bool RemoteAvailable => Remote is {Available: true};

   ChestRuleResult Writable(Container container, out bool local)
   {
      local = false;
      if(Eligibility(container) != RuleEligibility.Eligible) return Ineligible();
      if(!policyReady()) return ChestRuleResult.Refused(TransferRefusal.UnsupportedCapability, "prilero_edit_loading");
      var player = Player.m_localPlayer;
      if(!player || player.IsDead()) return ChestRuleResult.Refused(TransferRefusal.Disconnected, "prilero_edit_no_player");
      var view = View(container);
      // && binds tighter than ||, so the guardstone check applies only when m_checkGuardStone is
      // set.
      if(!CheckAccess(container, player.GetPlayerID()) || container.m_checkGuardStone
            && !PrivateArea.CheckAccess(container.transform.position, 0f, true, false))
         return ChestRuleResult.Refused(TransferRefusal.AccessDenied, "prilero_edit_no_access");
      local = view.IsOwner();
      // A non-owner with no channel is refused here, before any edit work is done.
      if(!local && !RemoteAvailable)
         return ChestRuleResult.Refused(TransferRefusal.Busy, "prilero_edit_chest_in_use");
      return null;
   }

   ChestRuleResult Commit(ZNetView view, string updated, ClassificationTaxonomy currentTaxonomy)
   {
      var zdo = view.GetZDO();
      Remote?.Forget(zdo.m_uid);
      zdo.Set("com.prisaro.prilero.container-policy", updated);
      var after = zdo.GetString("com.prisaro.prilero.container-policy", "");
      // A commit counts only if this peer still owns the ZDO and the stored string equals the
      // written one ordinally; otherwise it is Interrupted, carrying the policy actually read
      // back.
      return view.IsOwner() && StringComparer.Ordinal.Equals(after, updated)
         ? ChestRuleResult.Done(ContainerPolicyEnvelope.Read(after, currentTaxonomy))
         : ChestRuleResult.Refused(TransferRefusal.Unconfirmed, "prilero_edit_unconfirmed", ContainerPolicyEnvelope.Read(after, currentTaxonomy));
   }
}
