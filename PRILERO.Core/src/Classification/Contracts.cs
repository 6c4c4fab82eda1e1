/*
 * Compares a gathered description of an assembly's structure against fixed lists of expected type
 * names and "Type::Method" callee strings, and returns readable problem strings, where an empty
 * list means everything matched. AzuAssemblyShape holds the gathered facts. Check tests deposit
 * target types, the call counts and order inside TryStore and AnyContainerWants, and the set of
 * direct-write callers. CheckStoreLoop tests one loop method against an allow-list. The closing
 * helpers turn a ChestRuleDecision and the original results into yes/no answers about storing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PRILERO.Core.Classification
{
    public sealed class AzuAssemblyShape
    {
        public IReadOnlyList<string> MissingMembers { get; }
        public IReadOnlyList<string> ContainerImplementers { get; }
        public AzuMethodShape TryStore { get; }
        public AzuMethodShape AnyContainerWants { get; }
        public IReadOnlyList<string> SinkCallers { get; }

        /// <summary>
        /// Each sequence is copied to an array when the object is built, so later changes to the
        /// source collections have no effect; a null sequence makes ToArray throw. The two method
        /// shapes may be null, and Check reports that case instead of failing.
        /// </summary>
        public AzuAssemblyShape(
            IEnumerable<string> missingMembers,
            IEnumerable<string> containerImplementers,
            AzuMethodShape tryStore,
            AzuMethodShape anyContainerWants,
            IEnumerable<string> sinkCallers)
        {
            MissingMembers = Array.AsReadOnly(missingMembers.ToArray());
            ContainerImplementers = Array.AsReadOnly(containerImplementers.ToArray());
            TryStore = tryStore;
            AnyContainerWants = anyContainerWants;
            SinkCallers = Array.AsReadOnly(sinkCallers.ToArray());
        }
    }

    /// <summary>Fail-closed source facts for the later deposit patch.</summary>
    public static class AzuStoreCompatibility
    {
        public static IReadOnlyList<string> ExpectedImplementers { get; } = Array.AsReadOnly(new[]
        {
            "AzuAutoStore.Interfaces.BackpackContainer",
            "AzuAutoStore.Interfaces.BowsBeforeHoesQuiver",
            "AzuAutoStore.Interfaces.VanillaContainers",
            "AzuAutoStore.Interfaces.kgDrawer",
            "AzuAutoStore.Interfaces.mkzDrawer",
        });
        /// <summary>
        /// This is the default expected caller set for Check's write-path comparison; callers can
        /// pass their own list in its place.
        /// </summary>
        public static IReadOnlyList<string> ExpectedSinkCallers { get; } = Array.AsReadOnly(new[]
        {
            "AzuAutoStore.APIs.MUC.MUCSrc.ContainerRPCHandler::AddToAnySlot",
            "AzuAutoStore.APIs.MUC.MUCSrc.Data.SlotPreview::Add",
            "AzuAutoStore.APIs.MUC.MUCSrc.Helper.InventoryHelper::AddItemToInventory",
            "AzuAutoStore.APIs.MUC.MUCSrc.Helper.InventoryHelper::LoadItemFromPackage",
            "AzuAutoStore.APIs.MUC.MUCSrc.Helper.InventoryHelper::MoveItem",
            "AzuAutoStore.APIs.MUC.MUCSrc.InventoryHandler::RPC_RequestItemRemoveResponse",
            "AzuAutoStore.APIs.MUC.MUCSrc.RequestRefund::Give",
            "AzuAutoStore.Interfaces.BackpackContainer::TryStore",
            "AzuAutoStore.Interfaces.BowsBeforeHoesQuiver::TryStoreItem",
            "AzuAutoStore.Interfaces.kgDrawer::TryStoreToKG",
            "AzuAutoStore.Interfaces.mkzDrawer::TryStore",
            "AzuAutoStore.Interfaces.mkzDrawer::TryStoreThisItem",
            "AzuAutoStore.Util.Functions::TryStore",
            "AzuAutoStore.Util.Functions::TryStoreToOtherOwner",
            "AzuAutoStore.Util.InventoryMove::MoveStack",
        });

        /// <summary>
        /// In TryStore, the earliest call to either of these counts as the first write, and the
        /// checks must come before it.
        /// </summary>
        private static readonly string[] OwnerWrites =
        {
            "AzuAutoStore.Util.InventoryMove::MoveStack",
            "AzuAutoStore.Util.Functions::TryStoreToOtherOwner",
        };
        /// <summary>
        /// This is the allow-list for CheckStoreLoop, matched after generic arguments are stripped,
        /// which is why entries such as List`1::Clear carry no type arguments.
        /// </summary>
        private static readonly string[] StoreLoopCalls =
        {
            "UnityEngine.Object::op_Implicit",
            "AzuAutoStore.Util.Functions::LogDebug",
            "System.Collections.Generic.List`1::Clear",
            "AzuAutoStore.Util.Functions::ClearPendingSends",
            "BepInEx.Configuration.ConfigEntry`1::get_Value",
            "AzuAutoStore.Util.Boxes::GetNearbyContainers",
            "System.Collections.Generic.List`1::GetEnumerator",
            "System.Collections.Generic.List`1+Enumerator::get_Current",
            "System.Collections.Generic.List`1+Enumerator::MoveNext",
            "System.IDisposable::Dispose",
            "AzuAutoStore.Util.Functions::StoreToContainer",
            "AzuAutoStore.Util.Functions::StoreSuccess",
        };
        private static readonly string[] SingleItemExtraCalls =
        {
            "Humanoid::GetInventory",
            "System.String::Concat",
        };
        /// <summary>
        /// Each of these must appear at least once in the loop; allowed calls that are not listed
        /// here are optional.
        /// </summary>
        private static readonly string[] StoreLoopRequired =
        {
            "AzuAutoStore.Util.Functions::ClearPendingSends",
            "AzuAutoStore.Util.Boxes::GetNearbyContainers",
            "AzuAutoStore.Util.Functions::StoreToContainer",
            "AzuAutoStore.Util.Functions::StoreSuccess",
        };

        public const string HaveItem = "Inventory::HaveItem";
        public const string CanItemBeStored = "AzuAutoStore.Util.Boxes::CanItemBeStored";
        public const string GetInventory = "Container::GetInventory";

        /// <summary>
        /// Splits at the first "::" into type and method. For example, "Inventory::AddItem" gives
        /// type "Inventory" and method "AddItem", so the result is true. A string with no "::" is
        /// never a sink.
        /// </summary>
        public static bool IsWriteSink(string callee)
        {
            if (callee == null) throw new ArgumentNullException(nameof(callee));
            var separator = callee.IndexOf("::", StringComparison.Ordinal);
            if (separator < 0) return false;
            var type = callee.Substring(0, separator);
            var method = callee.Substring(separator + 2);
            switch (type)
            {
                case "Inventory": return method == "AddItem" || method == "MoveItemToThis";
                case "AzuAutoStore.Util.InventoryMove": return method == "MoveStack";
                // These three drawer and quiver types share the Add check through case
                // fall-through.
                case "AzuAutoStore.APIs.ItemDrawers_API+Drawer":
                case "AzuAutoStore.APIs.MkzItemDrawers_API+Drawer":
                case "AzuAutoStore.APIs.BowsBeforeHoesCompat": return method == "Add";
                case "Backpacks.API": return method == "AddItemToBackpack";
                default: return false;
            }
        }

        /// <summary>Empty result means both fixed handles and every discovered direct-write caller are at their proved sites.</summary>
        public static IReadOnlyList<string> Check(AzuAssemblyShape shape, IReadOnlyList<string> expectedSinkCallers = null)
        {
            if (shape == null) throw new ArgumentNullException(nameof(shape));
            // Null selects the built-in list. An empty list makes every discovered caller appear
            // as a new write path.
            var sinkCallers = expectedSinkCallers ?? ExpectedSinkCallers;
            var problems = new List<string>();
            foreach (var missing in shape.MissingMembers) problems.Add("Missing member: " + missing);
            // The HashSet drops duplicate names, so a type reported twice is never flagged twice.
            // New types are sorted ordinally so the output is stable; missing ones follow the
            // order of ExpectedImplementers.
            var implementers = new HashSet<string>(shape.ContainerImplementers, StringComparer.Ordinal);
            foreach (var extra in implementers.Except(ExpectedImplementers, StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal))
                problems.Add("New deposit target type: " + extra);
            foreach (var missing in ExpectedImplementers.Except(implementers, StringComparer.Ordinal)) problems.Add("Missing deposit target type: " + missing);

            if (shape.TryStore == null) problems.Add("TryStore(Container, ref ItemData, bool, bool) not found.");
            else
            {
                // Each check call must appear exactly once. A second call, or none at all, is
                // reported with its actual count.
                RequireOnce(shape.TryStore, HaveItem, problems);
                RequireOnce(shape.TryStore, CanItemBeStored, problems);
                var calls = shape.TryStore.Calls;
                // Finds the lowest index of any owner-write call, or -1 if there is none. For
                // example, with calls [HaveItem, CanItemBeStored, MoveStack], firstWrite is 2 and
                // both checks, at 0 and 1, pass the order test.
                var firstWrite = calls.Select((call, index) => (call, index)).Where(x => OwnerWrites.Contains(x.call, StringComparer.Ordinal)).Select(x => x.index).DefaultIfEmpty(-1).Min();
                if (firstWrite < 0) problems.Add("TryStore no longer writes through MoveStack/TryStoreToOtherOwner.");
                else if (IndexOf(calls, HaveItem) > firstWrite || IndexOf(calls, CanItemBeStored) > firstWrite)
                    problems.Add("TryStore checks no longer precede its writes.");
            }

            if (shape.AnyContainerWants == null) problems.Add("AnyContainerWants(ItemDrop) not found.");
            else
            {
                RequireOnce(shape.AnyContainerWants, HaveItem, problems);
                RequireOnce(shape.AnyContainerWants, CanItemBeStored, problems);
                RequireOnce(shape.AnyContainerWants, GetInventory, problems);
                // Counts local variables typed exactly "Container". Zero or two or more both
                // produce this problem.
                if (shape.AnyContainerWants.LocalTypes.Count(x => x == "Container") != 1) problems.Add("AnyContainerWants no longer keeps exactly one Container local.");
            }

            var actualSinkCallers = new HashSet<string>(shape.SinkCallers, StringComparer.Ordinal);
            // Comparison is an exact ordinal set difference in both directions, so renaming a
            // caller produces one "new" entry and one "moved or removed" entry.
            foreach (var extra in actualSinkCallers.Except(sinkCallers, StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal)) problems.Add("New write path: " + extra);
            foreach (var missing in sinkCallers.Except(actualSinkCallers, StringComparer.Ordinal)) problems.Add("Write path moved or removed: " + missing);
            return problems;
        }

        /// <summary>This narrow slice covers the current loop and allows only the reviewed extra calls when singleItem is true.</summary>
        public static IReadOnlyList<string> CheckStoreLoop(AzuMethodShape loop, bool singleItem)
        {
            var problems = new List<string>();
            // A missing loop yields a single problem, and the name it gives depends on singleItem.
            if (loop == null) { problems.Add((singleItem ? "TryStoreThisItem" : "TryStore()") + " not found."); return problems; }
            // For example, "List`1[System.Int32]::Clear" becomes "List`1::Clear", so closed
            // generic calls match the plain allow-list entries.
            var calls = loop.Calls.Select(WithoutGenericArguments).ToList();
            // The single-item variant allows everything the plain loop allows, plus GetInventory
            // and String.Concat.
            var allowed = new HashSet<string>(singleItem ? StoreLoopCalls.Concat(SingleItemExtraCalls) : StoreLoopCalls, StringComparer.Ordinal);
            // Unknown calls are de-duplicated and sorted ordinally, so each one is reported once.
            foreach (var extra in calls.Distinct(StringComparer.Ordinal).Where(x => !allowed.Contains(x)).OrderBy(x => x, StringComparer.Ordinal)) problems.Add(loop.Name + " now also calls " + extra + ".");
            foreach (var required in StoreLoopRequired.Where(x => !calls.Contains(x, StringComparer.Ordinal))) problems.Add(loop.Name + " no longer calls " + required + ".");
            return problems;
        }

        public static string WithoutGenericArguments(string callee)
        {
            if (callee == null) throw new ArgumentNullException(nameof(callee));
            // Depth counts open square brackets. Characters are kept only at depth zero, so nested
            // arguments such as "A[B[C]]::M" reduce to "A::M".
            var builder = new StringBuilder(callee.Length); var depth = 0;
            foreach (var character in callee)
            {
                if (character == '[') depth++;
                else if (character == ']') depth--;
                else if (depth == 0) builder.Append(character);
            }
            return builder.ToString();
        }

        private static void RequireOnce(AzuMethodShape method, string callee, List<string> problems)
        {
            // Matching is exact and ordinal on the raw callee string, with no generic stripping,
            // unlike CheckStoreLoop.
            var count = method.Calls.Count(x => x == callee);
            if (count != 1) problems.Add($"{method.Name} calls {callee} {count} times; expected 1.");
        }
        private static int IndexOf(IReadOnlyList<string> calls, string callee)
        {
            for (var index = 0; index < calls.Count; index++) if (calls[index] == callee) return index;
            return -1;
        }

        /// <summary>
        /// All three reject variants count as rejection, including the pending-categories and
        /// unreadable ones; any other decision counts as not rejecting.
        /// </summary>
        public static bool Rejects(ChestRuleDecision decision) =>
            decision == ChestRuleDecision.Reject || decision == ChestRuleDecision.RejectCategoriesPending || decision == ChestRuleDecision.RejectUnreadable;

        public static bool MayTry(ChestRuleDecision decision) => !Rejects(decision);
        /// <summary>
        /// Any one source is enough. For example, original false with decision Accept gives true,
        /// and a wanting reserved drawer gives true even when the decision is a reject.
        /// </summary>
        public static bool HasItem(bool original, ChestRuleDecision decision, bool reservedDrawerWants) => (original || decision == ChestRuleDecision.Accept) || reservedDrawerWants;
        /// <summary>
        /// A rule can only narrow the original answer: original false always stays false, and a
        /// reject turns true into false.
        /// </summary>
        public static bool CanStore(bool original, ChestRuleDecision decision) => original && !Rejects(decision);
        /// <summary>
        /// When azuDepth is zero or less, writes are never refused, whatever the decision.
        /// </summary>
        public static bool RefuseWrite(int azuDepth, ChestRuleDecision decision) => azuDepth > 0 && Rejects(decision);
    }
}
