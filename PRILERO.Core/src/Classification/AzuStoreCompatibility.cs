/*
 * Compares a recorded shape of an assembly whose types are named AzuAutoStore against fixed
 * expectations, and returns readable problem strings; an empty list means nothing differed.
 * Callees are strings of the form "Owner::Method", and every comparison is ordinal. Check covers
 * deposit target types, the two storing entry points and the set of methods that call write sinks.
 * CheckStoreLoop holds a store loop to a whitelist of calls. The helpers at the end combine an
 * original boolean result with a ChestRuleDecision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace PRILERO.Core.Classification {
    public static partial class AzuStoreCompatibility {
        public const string HaveItem = "Inventory::HaveItem";
        public const string CanItemBeStored = "AzuAutoStore.Util.Boxes::CanItemBeStored";
        public const string GetInventory = "Container::GetInventory";
        /// <summary>
        /// Callees that count as a write inside TryStore; the earliest of them marks the point that
        /// both checks must come before.
        /// </summary>
        private static readonly string[] OwnerWrites = { "AzuAutoStore.Util.InventoryMove::MoveStack", "AzuAutoStore.Util.Functions::TryStoreToOtherOwner" };
        /// <summary>
        /// Splits at the first "::", so "Inventory::AddItem" gives owner "Inventory" and method
        /// "AddItem" and returns true, while "Inventory::RemoveItem" returns false. A callee with
        /// no separator is never a sink, and null throws.
        /// </summary>
        public static bool IsWriteSink(string callee) {
            if (callee == null) throw new ArgumentNullException("callee");
            var type = callee.IndexOf("::", StringComparison.Ordinal);
            if (type < 0) return false;
            string owner = callee.Substring(0, type), method = callee.Substring(type + 2);
            switch (owner) {
                case "Inventory": return method == "AddItem" || method == "MoveItemToThis";
                case "AzuAutoStore.Util.InventoryMove": return method == "MoveStack";
                // Both drawer API types and the quiver compat type count only their Add method as
                // a write.
                case "AzuAutoStore.APIs.ItemDrawers_API+Drawer": case "AzuAutoStore.APIs.MkzItemDrawers_API+Drawer": case "AzuAutoStore.APIs.BowsBeforeHoesCompat": return method == "Add";
                case "Backpacks.API": return method == "AddItemToBackpack";
                default: return false;
            }
        }
        /// <summary>
        /// The exact set of container implementer types; Check reports both extra and absent types.
        /// </summary>
        public static IReadOnlyList<string> ExpectedImplementers { get; } = Array.AsReadOnly(new[] {
            "AzuAutoStore.Interfaces.BackpackContainer", "AzuAutoStore.Interfaces.BowsBeforeHoesQuiver", "AzuAutoStore.Interfaces.VanillaContainers", "AzuAutoStore.Interfaces.kgDrawer", "AzuAutoStore.Interfaces.mkzDrawer" });
        /// <summary>
        /// Default expected callers of write sinks, used when Check gets no list of its own.
        /// </summary>
        public static IReadOnlyList<string> ExpectedSinkCallers { get; } = Array.AsReadOnly(new[] {
            "AzuAutoStore.APIs.MUC.MUCSrc.ContainerRPCHandler::AddToAnySlot", "AzuAutoStore.APIs.MUC.MUCSrc.Data.SlotPreview::Add", "AzuAutoStore.APIs.MUC.MUCSrc.Helper.InventoryHelper::AddItemToInventory", "AzuAutoStore.APIs.MUC.MUCSrc.Helper.InventoryHelper::LoadItemFromPackage", "AzuAutoStore.APIs.MUC.MUCSrc.Helper.InventoryHelper::MoveItem", "AzuAutoStore.APIs.MUC.MUCSrc.InventoryHandler::RPC_RequestItemRemoveResponse", "AzuAutoStore.APIs.MUC.MUCSrc.RequestRefund::Give", "AzuAutoStore.Interfaces.BackpackContainer::TryStore", "AzuAutoStore.Interfaces.BowsBeforeHoesQuiver::TryStoreItem", "AzuAutoStore.Interfaces.kgDrawer::TryStoreToKG", "AzuAutoStore.Interfaces.mkzDrawer::TryStore", "AzuAutoStore.Interfaces.mkzDrawer::TryStoreThisItem", "AzuAutoStore.Util.Functions::TryStore", "AzuAutoStore.Util.Functions::TryStoreToOtherOwner", "AzuAutoStore.Util.InventoryMove::MoveStack" });
        /// <summary>
        /// Problems come in a fixed order: missing members, new types sorted, missing types in list
        /// order, TryStore, AnyContainerWants, then write paths. A null shape throws, and a null
        /// expectedSinkCallers falls back to ExpectedSinkCallers.
        /// </summary>
        public static IReadOnlyList<string> Check(AzuAssemblyShape shape, IReadOnlyList<string> expectedSinkCallers = null) {
            if (shape == null) throw new ArgumentNullException("shape");
            var expectedSinks = expectedSinkCallers ?? ExpectedSinkCallers;
            var problems = new List<string>();
            foreach (var member in shape.MissingMembers) problems.Add("Missing member: " + member);
            var actualImplementers = new HashSet<string>(shape.ContainerImplementers, StringComparer.Ordinal);
            // New types are sorted so the report is stable; missing ones keep the order of
            // ExpectedImplementers.
            foreach (var added in actualImplementers.Except(ExpectedImplementers, StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal)) problems.Add("New deposit target type: " + added);
            foreach (var missing in ExpectedImplementers.Except(actualImplementers, StringComparer.Ordinal)) problems.Add("Missing deposit target type: " + missing);
            if (shape.TryStore == null) problems.Add("TryStore(Container, ref ItemData, bool, bool) not found.");
            else {
                RequireOnce(shape.TryStore, HaveItem, problems); RequireOnce(shape.TryStore, CanItemBeStored, problems);
                var calls = shape.TryStore.Calls;
                // Index of the first call found in OwnerWrites, or -1 when there is none. For
                // calls [HaveItem, CanItemBeStored, MoveStack] write is 2, and both checks at 0
                // and 1 come before it.
                int write = calls.Select((call, index) => new { call, index }).Where(x => OwnerWrites.Contains(x.call, StringComparer.Ordinal)).Select(x => x.index).DefaultIfEmpty(-1).Min();
                // IndexOf returns -1 for an absent check, which never exceeds write, so a missing
                // check is reported only by RequireOnce.
                if (write < 0) problems.Add("TryStore no longer writes through MoveStack/TryStoreToOtherOwner.");
                else if (IndexOf(calls, HaveItem) > write || IndexOf(calls, CanItemBeStored) > write) problems.Add("TryStore checks no longer precede its writes.");
            }
            if (shape.AnyContainerWants == null) problems.Add("AnyContainerWants(ItemDrop) not found.");
            else {
                RequireOnce(shape.AnyContainerWants, HaveItem, problems); RequireOnce(shape.AnyContainerWants, CanItemBeStored, problems); RequireOnce(shape.AnyContainerWants, GetInventory, problems);
                // Counts locals whose type is exactly "Container"; none and two both fail.
                if (shape.AnyContainerWants.LocalTypes.Count(x => x == "Container") != 1) problems.Add("AnyContainerWants no longer keeps exactly one Container local.");
            }
            // Callers of write sinks are diffed against the expected set in both directions, like
            // the implementer types.
            var actualSinks = new HashSet<string>(shape.SinkCallers, StringComparer.Ordinal);
            foreach (var added in actualSinks.Except(expectedSinks, StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal)) problems.Add("New write path: " + added);
            foreach (var missing in expectedSinks.Except(actualSinks, StringComparer.Ordinal)) problems.Add("Write path moved or removed: " + missing);
            return problems;
        }
        /// <summary>
        /// Every call a store loop may make, matched after WithoutGenericArguments has stripped its
        /// callees.
        /// </summary>
        private static readonly string[] StoreLoopCalls = {
            "UnityEngine.Object::op_Implicit", "AzuAutoStore.Util.Functions::LogDebug", "System.Collections.Generic.List`1::Clear",
            "AzuAutoStore.Util.Functions::ClearPendingSends", "BepInEx.Configuration.ConfigEntry`1::get_Value", "AzuAutoStore.Util.Boxes::GetNearbyContainers",
            "System.Collections.Generic.List`1::GetEnumerator", "System.Collections.Generic.List`1+Enumerator::get_Current", "System.Collections.Generic.List`1+Enumerator::MoveNext",
            "System.IDisposable::Dispose", "AzuAutoStore.Util.Functions::StoreToContainer", "AzuAutoStore.Util.Functions::StoreSuccess"
        };
        /// <summary>
        /// Allowed in addition only when singleItem is true.
        /// </summary>
        private static readonly string[] SingleItemExtraCalls = { "Humanoid::GetInventory", "System.String::Concat" };
        /// <summary>
        /// A subset of the whitelist that must appear at least once.
        /// </summary>
        private static readonly string[] StoreLoopRequired = { "AzuAutoStore.Util.Functions::ClearPendingSends", "AzuAutoStore.Util.Boxes::GetNearbyContainers", "AzuAutoStore.Util.Functions::StoreToContainer", "AzuAutoStore.Util.Functions::StoreSuccess" };
        /// <summary>Drops the bracketed generic arguments of a callee ("ToList`1[[AzuAutoStore...Models.ChestRules+Rule]]::ToList" to "ToList`1::ToList").</summary>
        public static string WithoutGenericArguments(string callee) {
            // Characters inside brackets are dropped at any nesting depth, so nested generic
            // arguments go in one pass.
            if (callee == null) throw new ArgumentNullException("callee");
            var result = new StringBuilder(callee.Length); int depth = 0;
            foreach (var c in callee) {
                if (c == '[') depth++;
                else if (c == ']') depth--;
                else if (depth == 0) result.Append(c);
            }
            return result.ToString();
        }
        /// <summary>
        /// Unlike Check, a null loop does not throw; it yields a single "not found" problem named
        /// for the mode.
        /// </summary>
        public static IReadOnlyList<string> CheckStoreLoop(AzuMethodShape loop, bool singleItem) {
            var problems = new List<string>();
            if (loop == null) { problems.Add((singleItem ? "TryStoreThisItem" : "TryStore()") + " not found."); return problems; }
            var calls = loop.Calls.Select(WithoutGenericArguments).ToList();
            var allowed = new HashSet<string>((singleItem ? StoreLoopCalls.Concat(SingleItemExtraCalls) : StoreLoopCalls), StringComparer.Ordinal);
            // Each disallowed callee is reported once, in ordinal order, however often it is
            // called.
            foreach (var extra in calls.Distinct(StringComparer.Ordinal).Where(x => !allowed.Contains(x)).OrderBy(x => x, StringComparer.Ordinal)) problems.Add(loop.Name + " now also calls " + extra + ".");
            foreach (var required in StoreLoopRequired.Where(x => !calls.Contains(x, StringComparer.Ordinal))) problems.Add(loop.Name + " no longer calls " + required + ".");
            return problems;
        }
        /// <summary>
        /// Needs exactly one call: zero calls and repeated calls are both reported with their
        /// count. Callees are compared whole, without stripping generic arguments.
        /// </summary>
        private static void RequireOnce(AzuMethodShape method, string callee, List<string> problems) {
            var count = method.Calls.Count(x => x == callee);
            if (count != 1) problems.Add(string.Format("{0} calls {1} {2} times; expected 1.", method.Name, callee, count));
        }
        /// <summary>
        /// Index of the first exact match, or -1.
        /// </summary>
        private static int IndexOf(IReadOnlyList<string> calls, string callee) {
            for (int i = 0; i < calls.Count; i++) if (calls[i] == callee) return i;
            return -1;
        }
        /// <summary>
        /// Three decisions count as rejection; every other decision lets a store be tried.
        /// </summary>
        public static bool Rejects(ChestRuleDecision decision) { return decision == ChestRuleDecision.Reject || decision == ChestRuleDecision.RejectCategoriesPending || decision == ChestRuleDecision.RejectUnreadable; }
        public static bool MayTry(ChestRuleDecision decision) { return !Rejects(decision); }
        /// <summary>
        /// Never narrows the original: a true original stays true under any decision. A false
        /// original becomes true when the decision is Accept or a reserved drawer wants the item.
        /// </summary>
        public static bool HasItem(bool original, ChestRuleDecision decision, bool reservedDrawerWants) { return (original || decision == ChestRuleDecision.Accept) || reservedDrawerWants; }
        /// <summary>
        /// Rules can only narrow: a false original stays false, and a true one turns false on any
        /// rejecting decision.
        /// </summary>
        public static bool CanStore(bool original, ChestRuleDecision decision) { return original && !Rejects(decision); }
        /// <summary>
        /// At depth 0 no write is refused whatever the decision; a refusal needs depth above zero
        /// and a rejecting decision.
        /// </summary>
        public static bool RefuseWrite(int azuDepth, ChestRuleDecision decision) { return azuDepth > 0 && Rejects(decision); }
    }
}
