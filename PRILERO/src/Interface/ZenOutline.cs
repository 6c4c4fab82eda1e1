using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Integrations;

namespace PRILERO.Interface
{
    // The chest outline drawn through Zen.ModLib's selection
    // highlight. The library is reached by reflection only, so a missing
    // or changed library leaves the outline unavailable, and any failed
    // call turns it off for the rest of the session.
    internal sealed class ZenOutline
    {
        // One held mark: the piece the outline actually rests on and
        // the exact colour it was asked for, not what any component
        // reports back.
        private sealed class Held
        {
            /// <summary>
            /// Held only after Select and a confirming Mine check, so a held piece has shown this
            /// colour at least once.
            /// </summary>
            internal Piece Piece;
            internal Color Color;
            /// <summary>
            /// True when the piece had no outline component before Select, so Hide may remove the
            /// component.
            /// </summary>
            internal bool Added;
        }

        private readonly ManualLogSource log;
        private ZenHighlightCapability.Api api;
        private OptionalCapability capability;
        /// <summary>
        /// Once set it is never cleared here; every later call returns early.
        /// </summary>
        private bool failed;
        private readonly Dictionary<Container, Held> held =
            new Dictionary<Container, Held>();
        /// <summary>
        /// False marks a box with no piece or no outline after Show, which Check never retries.
        /// True marks a box that lost a held outline, which Check may release.
        /// </summary>
        private readonly Dictionary<Container, bool> missing =
            new Dictionary<Container, bool>();

        internal ZenOutline(ManualLogSource log)
        {
            this.log = log;
        }

        internal OptionalCapabilityState State => Capability.State;

        internal OptionalCapability Capability
        {
            get
            {
                // The probe runs at most once, and an unavailable result is cached too.
                if (capability is not null)
                {
                    return capability;
                }

                string version = null;
                Assembly assembly = null;
                try
                {
                    if (Chainloader.PluginInfos.TryGetValue(
                            "ZenDragon.Zen.ModLib", out PluginInfo info)
                        && info?.Instance != null)
                    {
                        version = info.Metadata.Version.ToString();
                        assembly = info.Instance.GetType().Assembly;
                    }
                }
                catch (Exception ex) when (OptionalFailure.Recoverable(ex))
                {
                    // A failed lookup leaves version null, the same input as when the library is
                    // not loaded.
                    version = null;
                }

                // Piece and Color come from this mod's own references. Other names are looked up
                // only in the library's assembly, giving null when it is absent.
                OptionalTypeResolver resolver = name => name switch
                {
                    "Piece" => typeof(Piece),
                    "UnityEngine.Color" => typeof(Color),
                    _ => assembly?.GetType(name, false)
                };
                capability = ZenHighlightCapability.Probe(
                    version, resolver, out api);
                // Logged once, since the result is cached.
                if (capability.State != OptionalCapabilityState.Supported)
                {
                    log.LogInfo("X66 Zen.ModLib outline: "
                        + capability.State
                        + (capability.Diagnostic.Length > 0
                            ? ": " + capability.Diagnostic
                            : ""));
                }

                return capability;
            }
        }

        // True only after a turned-off outline, so the caller can mark
        // a greyed box that the picture is merely unavailable.
        internal bool Failed => failed;

        internal bool Missing(Container chest)
        {
            return missing.ContainsKey(chest);
        }

        internal bool Holds(Container chest)
        {
            return !failed && held.ContainsKey(chest);
        }

        internal void Show(Container chest, Color color)
        {
            if (failed || api == null || !chest)
            {
                return;
            }

            // The outline rests on the piece, which may sit on a parent of the container.
            Piece piece = chest.GetComponentInParent<Piece>();
            if (!piece)
            {
                missing[chest] = false;
                return;
            }

            // Alpha is forced opaque. Near never compares alpha anyway.
            Color full = color;
            full.a = 1f;
            Try(() =>
            {
                // Read before Select, since Select may add the component itself.
                bool added = api.Outline != null
                    && !piece.GetComponent(api.Outline);
                api.Select.Invoke(null,
                    new object[] { piece, -1f, true, full, null });
                Held mine = new Held
                {
                    Piece = piece, Color = full, Added = added
                };
                if (api.Outline != null && !Mine(mine))
                {
                    // It reported selected but no outline belongs to
                    // it: hand the picture back rather than hold a
                    // colour nothing shows.
                    if (!failed)
                    {
                        missing[chest] = false;
                    }

                    return;
                }

                held[chest] = mine;
            });
        }

        internal void Recolor(Container chest, Color color)
        {
            if (failed || api == null
                || !held.TryGetValue(chest, out Held mine)
                || !mine.Piece)
            {
                return;
            }

            // An outline lost since it was shown is given up rather than re-selected.
            if (!Mine(mine))
            {
                Lose(chest);
                return;
            }

            color.a = 1f;
            Try(() =>
            {
                api.Select.Invoke(null,
                    new object[] { mine.Piece, -1f, true, color, null });
                // Updated only after Select succeeds, so later Mine checks compare against the
                // colour actually shown.
                mine.Color = color;
            });
        }

        internal void Hide(Container chest)
        {
            if (!held.TryGetValue(chest, out Held mine))
            {
                return;
            }

            // The entry is dropped even when nothing is released below.
            held.Remove(chest);
            if (failed || api == null || !mine.Piece || !Mine(mine))
            {
                // The piece is gone or never answered: nothing of ours
                // remains to release, and a component this mod added to
                // a host it no longer knows is not taken away.
                return;
            }

            Try(() =>
            {
                api.Unselect.Invoke(null, new object[] { mine.Piece });
                // The outline component is taken away only when this
                // mod added it.
                if (mine.Added && api.Outline != null)
                {
                    Component outline = mine.Piece.GetComponent(api.Outline);
                    if (outline is not null)
                    {
                        UnityEngine.Object.Destroy(outline);
                    }
                }
            });
        }

        // The chest is closing for good: a later sighting is a fresh
        // answer, not another attempt against the missing piece.
        internal void Forget(Container chest)
        {
            missing.Remove(chest);
        }

        // Each call re-asks whether every held outline still
        // belongs to this mod; a box that lost its outline is marked
        // missing, and may ask again once the host's count allows it.
        internal bool Check()
        {
            if (failed || api == null || !api.Reads
                || (held.Count == 0 && missing.Count == 0))
            {
                return false;
            }

            bool changed = false;
            // Collected first, because Lose removes from held and the dictionary cannot change
            // during foreach.
            List<Container> lost = null;
            foreach (KeyValuePair<Container, Held> entry in held)
            {
                if (!entry.Key || !entry.Value.Piece
                    || !Mine(entry.Value))
                {
                    (lost ??= new List<Container>()).Add(entry.Key);
                }
            }

            if (lost != null)
            {
                foreach (Container chest in lost)
                {
                    Lose(chest);
                    changed = true;
                }
            }

            // Mine may have set failed inside the loop above.
            if (failed || !missing.ContainsValue(true))
            {
                return changed;
            }

            // Boxes that lost their outline are let go of only when one
            // reading of the host's count allows it.
            int count = -1;
            Try(() => count = (int)api.Count.Invoke(null, null));
            if (failed || !ThroughWallsChoice.CanReclaim(count, held.Count))
            {
                return changed;
            }

            // Same collect-then-remove as above. Entries marked false stay missing.
            List<Container> retry = null;
            foreach (KeyValuePair<Container, bool> box in missing)
            {
                if (box.Value)
                {
                    (retry ??= new List<Container>()).Add(box.Key);
                }
            }

            if (retry != null)
            {
                foreach (Container chest in retry)
                {
                    // Once removed, Missing reports false and the caller may Show the box again.
                    missing.Remove(chest);
                    changed = true;
                }
            }

            return changed;
        }

        // Drop our reference to a chest we no longer own: forget the
        // piece and mark the box missing, so a later sighting may ask
        // again.
        private void Lose(Container chest)
        {
            held.Remove(chest);
            // A destroyed chest is not kept as a missing key.
            if (chest)
            {
                missing[chest] = true;
            }
        }

        // Whether the outline on the piece still shows this held
        // mark's colour. Without a readable outline colour it is taken
        // as ours; a removed outline or a changed colour is not.
        private bool Mine(Held mine)
        {
            // With no outline type or colour getter, nothing can be checked, so the mark is taken
            // as held.
            if (api?.Outline == null || api.OutlineColor == null)
            {
                return true;
            }

            Component outline = mine.Piece.GetComponent(api.Outline);
            if (!outline)
            {
                return false;
            }

            Color color = default;
            Try(() => color = (Color)api.OutlineColor.Invoke(outline, null));
            // A failed read counts as not ours.
            return !failed && Near(color, mine.Color);
        }

        private static bool Near(Color a, Color b)
        {
            // About half of one 8-bit step (1/255 ≈ 0.0039). For example, 0.500 against 0.501 is
            // near, while 0.500 against 0.504 is not.
            const float Epsilon = 0.002f;
            return Mathf.Abs(a.r - b.r) < Epsilon
                && Mathf.Abs(a.g - b.g) < Epsilon
                && Mathf.Abs(a.b - b.b) < Epsilon;
        }

        // A radar without a picture still stands: on any failed call
        // the whole outline turns off for the rest of the session, so
        // the marker alone is what the boxes show from then on.
        private void Try(Action action)
        {
            if (failed)
            {
                return;
            }

            try
            {
                action();
            }
            catch (Exception ex) when (OptionalFailure.Recoverable(ex))
            {
                // Reflection wraps the library's exception, so the inner one is logged when
                // present.
                Exception cause = ex is TargetInvocationException wrapped
                    && wrapped.InnerException is not null
                        ? wrapped.InnerException
                        : ex;
                failed = true;
                log.LogWarning("Zen.ModLib outline turned off after "
                    + cause.GetType().Name + ": " + cause.Message
                    + "; glowing chests show a marker instead.");
            }
        }

        // Release every mark while the host is still the one that
        // created it.
        internal void Clear()
        {
            // A copy of the keys, because Hide removes from held.
            foreach (Container chest in new List<Container>(held.Keys))
            {
                Hide(chest);
            }

            held.Clear();
            missing.Clear();
        }

        internal string Status()
        {
            return "zen=" + State + "; held=" + held.Count
                + "; missing=" + missing.Count
                + (failed ? "; failed" : "");
        }
    }
}
