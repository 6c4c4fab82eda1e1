using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PRILERO.Cleanup;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;

namespace PRILERO.Interface
{
    // The current proof of one item tooltip, not a cache of it.
    //
    // A tooltip is drawn once a frame while the pointer rests on a slot,
    // so the inventory walks behind it are not run inside it. The record
    // is filled by the cooperative coroutine defined here, staged over
    // frames, and consulted as often as the UI wants thereafter.
    //
    // The stamped identities decide when the record stops being proof:
    // Stale then means "do not present this record as decided".
    internal sealed class TooltipContext : IDisposable
    {
        // A result that stops being proof without the pointer moving:
        // items arrive, boxes fill and empty while nothing is hovered.
        // This is the bound on that drift.
        internal const float MaximumAge = 5f;

        // How far the player may move before the record is rebuilt.
        internal const float MaximumMove = 4f;

        // The identities stamped at one instant. Player is compared by
        // reference, never by name.
        internal readonly struct Key
        {
            internal readonly Player Player;
            internal readonly Container Open;
            internal readonly UnityEngine.Vector3 At;
            internal readonly float Since;
            internal readonly int Results;
            internal readonly int Rules;
            internal readonly object Taxonomy;
            internal readonly long Generation;

            // Opaque, never interpreted except for equality.
            internal readonly long Contents;

            internal Key(Player player, Container open,
                UnityEngine.Vector3 at, float since, int results, int rules,
                object taxonomy, long generation, long contents)
            {
                Player = player;
                Open = open;
                At = at;
                Since = since;
                Results = results;
                Rules = rules;
                Taxonomy = taxonomy;
                Generation = generation;
                Contents = contents;
            }
        }

        internal Key Gathered { get; private set; }

        internal TooltipContext(Key key)
        {
            Gathered = key;
        }

        internal Container Open => Gathered.Open;

        // The contents part also folds in the item being dragged, so
        // picking one up changes the key.
        internal static Key Stamp(Player player, Container open,
            int results, int rules, Plugin plugin, float now)
        {
            ItemDrop.ItemData drag = CleanupRunner.DragItem is not null
                && InventoryGui.instance
                    ? CleanupRunner.DragItem(InventoryGui.instance)
                    : null;
            // Each inventory gets its own factor. With no open box the second term is 0.
            long contents = Contents(player.GetInventory())
                * 31L + (open ? Contents(open.GetInventory()) : 0L);
            contents = contents * 31L
                + (drag is null ? 0 : RuntimeHelpers.GetHashCode(drag));
            return new Key(player, open, player.transform.position, now,
                results, rules, plugin.RuleTaxonomy,
                plugin.CategoryAnswers?.Generation ?? long.MinValue,
                contents);
        }

        internal bool Stale(Key now)
        {
            Key key = Gathered;
            // Squared distance avoids a root, so the limit is 16 (4 squared). Age compares the two
            // stamps' now values against 5.
            return !ReferenceEquals(key.Player, now.Player)
                || !ReferenceEquals(key.Open, now.Open)
                || key.Results != now.Results
                || key.Rules != now.Rules
                || !ReferenceEquals(key.Taxonomy, now.Taxonomy)
                || key.Generation != now.Generation
                || key.Contents != now.Contents
                || (now.At - key.At).sqrMagnitude
                    >= MaximumMove * MaximumMove
                || now.Since - key.Since >= MaximumAge;
        }

        // One pass hashing names, stacks, positions, quality and
        // equipped state of every item. This is the trigger for a
        // rebuild, not the authority.
        internal static long Contents(Inventory inventory)
        {
            if (inventory is null)
            {
                return 0L;
            }

            // Per-slot values are summed, so the result does not depend on enumeration order.
            long count = 0;
            long stacks = 0;
            long hash = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item is null)
                {
                    continue;
                }

                count++;
                stacks += item.m_stack;

                // The prefab name where there is one, else the shared
                // item name.
                string name = item.m_dropPrefab
                    ? item.m_dropPrefab.name
                    : item.m_shared?.m_name ?? "";

                // Ordinal by construction, so the change key is the same
                // across every culture rather than only one sample's.
                long slot = StringComparer.Ordinal.GetHashCode(name);
                slot = slot * 397L + item.m_stack;
                // Positions stay distinct while y is below 1009.
                slot = slot * 397L + item.m_gridPos.x * 1009
                    + item.m_gridPos.y;
                slot = slot * 397L + item.m_quality * 2
                    + (item.m_equipped ? 1 : 0);
                hash += slot * 2654435761L;
            }

            // Count and total stack are folded in apart from the slot sum.
            return (hash * 31L + count) * 31L + stacks;
        }

        // The stash walk, then the cleanup walk, each staged over
        // frames: ask again next frame rather than spend the rest of
        // this one. The cleanup walk is skipped when the box is gone.
        internal IEnumerator<bool> Gather(
            StashRunner stash, CleanupRunner cleanup)
        {
            // The walk hands its result back through the callback. Until then stashSide is null
            // and answers read as the failure note.
            IEnumerator<bool> part = stash.Prepare(Open, held =>
                stashSide = held);
            try
            {
                while (part.MoveNext())
                {
                    yield return true;
                }
            }
            finally
            {
                // Runs also when the caller disposes this iterator early, so the inner walk is
                // never left open.
                part?.Dispose();
            }

            // A box destroyed between walks leaves cleanupSide null, so cleanup answers read as
            // the failure note.
            if (!Open)
            {
                yield break;
            }

            // The cleanup walk starts on a later frame.
            yield return true;
            part = cleanup.Prepare(Open, held => cleanupSide = held);
            try
            {
                while (part.MoveNext())
                {
                    yield return true;
                }
            }
            finally
            {
                part?.Dispose();
            }
        }

        private StashRunner.Prepared stashSide;
        private CleanupRunner.Prepared cleanupSide;
        private bool failed;

        // Once failed, the prepared walks are released and every
        // answer reads as the failure note.
        internal void Fail()
        {
            failed = true;
            Dispose();
        }

        internal ExplanationAnswer Stash(StashRunner runner, ItemDrop.ItemData item)
        {
            return failed || stashSide is null
                ? ExplanationAnswer.Without(Failed(item))
                : runner.Answer(stashSide, item);
        }

        internal ExplanationAnswer Cleanup(
            CleanupRunner runner, ItemDrop.ItemData item)
        {
            return failed || cleanupSide is null
                ? ExplanationAnswer.Without(Failed(item))
                : runner.Answer(cleanupSide, item);
        }

        internal static Message Failed(ItemDrop.ItemData item)
        {
            return Message.Of("prilero_where_note_failed")
                .With("item", RuleControls.ItemName(item));
        }

        public void Dispose()
        {
            // Fields are nulled before disposing, so a second Dispose finds nothing to release.
            StashRunner.Prepared stash = stashSide;
            CleanupRunner.Prepared cleanup = cleanupSide;
            stashSide = null;
            cleanupSide = null;
            stash?.Dispose();
            cleanup?.Dispose();
        }
    }
}
