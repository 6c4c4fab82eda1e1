/*
 * Pinned chests are made visible through walls. ChestThroughWalls.Frame turns each frame's lit
 * chests into a wanted set and picks, for each chest, either the Zen outline or a screen-space
 * diamond from ChestMarkers. It then reconciles that set against what is already shown by hiding,
 * recolouring and showing. ChestMarkers builds each diamond under one shared overlay canvas made
 * on first use, pulses its alpha in Frame, and places it over its chest from a willRenderCanvases
 * callback that stays hooked only while markers exist. A placement failure drops the markers
 * alone, while a failure in ChestThroughWalls.Frame turns the whole feature off for the session.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
using PRILERO.Integrations;

namespace PRILERO.Interface
{
    // A diamond with a dark edge held over a chest in the world, drawn on a screen-space canvas.
    internal sealed class ChestMarkers
    {
        /// <summary>
        /// Side of the diamond in canvas units; the dark edge behind it is drawn 4 units larger, so
        /// 22, leaving a 2-unit rim on each side.
        /// </summary>
        internal const float Size = 18f;
        /// <summary>
        /// World units above the chest's transform position where the marker point is projected.
        /// </summary>
        internal const float Height = 0.5f;

        /// <summary>
        /// Reported to when Place throws a recoverable error; ChestThroughWalls passes its
        /// MarkersFailed here.
        /// </summary>
        readonly Action<Exception> failed;
        Canvas canvas;
        /// <summary>
        /// True while Place is subscribed to willRenderCanvases; it guards against subscribing
        /// twice, which would run Place twice per render.
        /// </summary>
        bool hooked;
        // One mark per chest.
        readonly Dictionary<Container, Marker> markers = new Dictionary<Container, Marker>();

        /// <summary>
        /// Color is kept opaque so Frame can lay the pulse alpha over the base colour each frame.
        /// </summary>
        sealed class Marker
        {
            internal RectTransform Root;
            internal Image Diamond;
            internal Text Tag;
            internal Container Chest;
            internal Color Color;
        }

        internal ChestMarkers(Action<Exception> failed)
        {
            this.failed = failed;
        }

        internal int Count
        {
            get { return markers.Count; }
        }

        internal void Show(Container chest, Color color, Message tag)
        {
            // Showing a chest that already has a marker replaces it instead of leaving the old
            // GameObject behind; if this empties the set and unhooks, the hook is restored below.
            Hide(chest);
            // The pulse alpha is applied later by Frame; the edge keeps its own 0.9 alpha.
            color.a = 1f;
            GameObject root = new GameObject("PRILERO chest marker", typeof(RectTransform));
            RectTransform rect = (RectTransform)root.transform;
            rect.SetParent(Canvas(), false);
            rect.sizeDelta = new Vector2(Size, Size);
            // Both layers are squares turned 45 degrees into diamonds; the edge is made first, and
            // because later UI siblings draw on top, the coloured diamond sits over it.
            Image Square(string name, float size, Color tint)
            {
                GameObject child = new GameObject(name, typeof(RectTransform), typeof(Image));
                RectTransform square = (RectTransform)child.transform;
                square.SetParent(rect, false);
                square.sizeDelta = new Vector2(size, size);
                square.localRotation = Quaternion.Euler(0f, 0f, 45f);
                Image image = child.GetComponent<Image>();
                image.color = tint;
                // Markers never catch pointer input.
                image.raycastTarget = false;
                return image;
            }
            Image edge = Square("Edge", Size + 4f, new Color(0.08f, 0.06f, 0.04f, 0.9f));
            Image diamond = Square("Diamond", Size, color);
            Marker marker = new Marker { Root = rect, Diamond = diamond, Chest = chest, Color = color };
            // The label is the overlay's own widget, placed below the diamond.
            JotunnWidgets widgets = new JotunnWidgets();
            // Without a tag or a ready widget set the marker is the diamond alone and Tag stays
            // null, which Recolor checks.
            if (tag != null && widgets.Ready)
            {
                // The text is taken without PRILERO's colour tags and then has its angle brackets
                // swapped for look-alike characters, so it cannot be read as rich-text markup.
                marker.Tag = widgets.Label(rect, Texts.Escape(Texts.Plain(tag)), 15, color);
                RectTransform tagTransform = (RectTransform)marker.Tag.transform;
                tagTransform.sizeDelta = new Vector2(120f, 22f);
                // The label's centre sits 22 units below the diamond's centre.
                tagTransform.anchoredPosition = new Vector2(0f, -22f);
                marker.Tag.alignment = TextAnchor.MiddleCenter;
                marker.Tag.raycastTarget = false;
            }
            markers[chest] = marker;
            // Markers start inactive; Place turns each one on only once it projects in front of
            // the camera, so it never appears at the canvas origin.
            root.SetActive(false);
            if (!hooked)
            {
                UnityEngine.Canvas.willRenderCanvases += Place;
                hooked = true;
            }
        }

        /// <summary>
        /// An unknown chest is ignored. The stored colour reaches the diamond on the next Frame,
        /// the label changes at once, and the edge keeps its colour.
        /// </summary>
        internal void Recolor(Container chest, Color color)
        {
            if (!markers.TryGetValue(chest, out Marker marker))
            {
                return;
            }
            color.a = 1f;
            marker.Color = color;
            if (marker.Tag)
            {
                marker.Tag.color = color;
            }
        }

        /// <summary>
        /// An unknown chest is a no-op. Destroying the root also takes the edge, diamond and label,
        /// and the callback is dropped when the last marker goes.
        /// </summary>
        internal void Hide(Container chest)
        {
            if (!markers.TryGetValue(chest, out Marker marker))
            {
                return;
            }
            if (marker.Root)
            {
                UnityEngine.Object.Destroy(marker.Root.gameObject);
            }
            markers.Remove(chest);
            if (markers.Count == 0)
            {
                Unhook();
            }
        }

        /// <summary>
        /// Only the diamond pulses; the edge and label stay steady. For example, now = 0.25 gives
        /// sin(π/2) = 1 and alpha 1, while now = 0.75 gives sin(3π/2) = -1 and alpha 0.4.
        /// </summary>
        internal void Frame(float now)
        {
            if (markers.Count == 0)
            {
                return;
            }
            // 0.4 to 1 of alpha at a breath a second.
            float alpha = 0.7f + 0.3f * Mathf.Sin(now * Mathf.PI * 2f);
            foreach (Marker marker in markers.Values)
            {
                if (marker.Diamond)
                {
                    Color color = marker.Color;
                    color.a = alpha;
                    marker.Diamond.color = color;
                }
            }
        }

        /// <summary>
        /// Runs before every canvas render. Each marker is projected from Height above its chest
        /// and is hidden when there is no camera, the chest is destroyed, or the point lies behind
        /// the camera. On a screen-space overlay canvas a world position in pixels places the
        /// marker directly.
        /// </summary>
        void Place()
        {
            // Exceptions are caught rather than left: this is a callback.
            try
            {
                Camera camera = Utils.GetMainCamera();
                foreach (Marker marker in markers.Values)
                {
                    if (!marker.Root)
                    {
                        continue;
                    }
                    // Unity's bool conversion of an Object is false once the object is destroyed,
                    // so a chest destroyed since Show simply hides.
                    bool visible = camera && marker.Chest;
                    Vector3 screen = visible
                        ? camera.WorldToScreenPoint(marker.Chest.transform.position + Vector3.up * Height)
                        : Vector3.zero;
                    visible &= screen.z > 0f;
                    // SetActive is only called when the state actually changes.
                    if (marker.Root.gameObject.activeSelf != visible)
                    {
                        marker.Root.gameObject.SetActive(visible);
                    }
                    if (visible)
                    {
                        // Rounded to whole pixels.
                        marker.Root.position = new Vector3(Mathf.Round(screen.x), Mathf.Round(screen.y), 0f);
                    }
                }
            }
            catch (Exception error) when (OptionalFailure.Recoverable(error))
            {
                // The callback is unsubscribed first so it cannot fail again on every render;
                // clearing the markers is left to the failed handler.
                Unhook();
                failed(error);
            }
        }

        /// <summary>
        /// The canvas is made lazily on first Show and made again if it has been destroyed;
        /// DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        Transform Canvas()
        {
            if (canvas)
            {
                return canvas.transform;
            }
            GameObject holder = new GameObject("PRILERO chest markers", typeof(Canvas));
            UnityEngine.Object.DontDestroyOnLoad(holder);
            canvas = holder.GetComponent<Canvas>();
            // Above the world, behind the overlay's own canvases.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = -10;
            return holder.transform;
        }

        void Unhook()
        {
            if (hooked)
            {
                UnityEngine.Canvas.willRenderCanvases -= Place;
                hooked = false;
            }
        }

        /// <summary>
        /// The canvas is kept for reuse, and only the markers and the hook go.
        /// </summary>
        internal void Clear()
        {
            // Walked over directly rather than through Hide, which would change the set being walked.
            foreach (Marker marker in markers.Values)
            {
                if (marker.Root)
                {
                    UnityEngine.Object.Destroy(marker.Root.gameObject);
                }
            }
            markers.Clear();
            Unhook();
        }
    }

    // How pinned chests show through walls: Zen's outline where it can be had, and a screen-space diamond
    // where it can't.
    internal sealed class ChestThroughWalls
    {
        /// <summary>
        /// outline.Check runs at most once per this many seconds of unscaled time, and only while
        /// something is wanted or shown.
        /// </summary>
        internal const float CheckSeconds = 1f;

        readonly ManualLogSource log;
        readonly ZenOutline outline;
        readonly ChestMarkers markers;
        /// <summary>
        /// Once set it stays set, so ThroughWallsChoice is told and Apply skips marker shows for
        /// the rest of the session.
        /// </summary>
        bool markersFailed;
        /// <summary>
        /// Set by Frame's catch, after which Frame returns at once.
        /// </summary>
        bool off;
        float nextCheck;
        // What is showing, and the newest request for every chest held to show.
        readonly Dictionary<Container, ThroughWallsLook> shown = new Dictionary<Container, ThroughWallsLook>();
        readonly Dictionary<Container, ThroughWallsLook> wanted = new Dictionary<Container, ThroughWallsLook>();
        /// <summary>
        /// Reused scratch list that lets the dictionaries be changed after their keys are read,
        /// without allocating each frame.
        /// </summary>
        readonly List<Container> keys = new List<Container>();

        internal ChestThroughWalls(ManualLogSource log)
        {
            this.log = log;
            this.outline = new ZenOutline(log);
            markers = new ChestMarkers(MarkersFailed);
        }

        internal bool Off { get { return off; } }
        /// <summary>
        /// True when off or nothing is currently shown.
        /// </summary>
        internal bool Idle { get { return off || shown.Count == 0; } }
        internal ZenOutline Outline { get { return outline; } }

        /// <summary>
        /// Each frame runs in order: collect the wanted chests, pick a way for each, drop stale
        /// shown entries, apply the difference, then pulse the markers.
        /// </summary>
        internal void Frame(IEnumerable<(Container Chest, ChestHighlight.Kind Kind)> lit,
            Configuration.PluginSettings settings)
        {
            if (off)
            {
                return;
            }
            try
            {
                wanted.Clear();
                // Null settings count as asked. When not asked, wanted stays empty, so the steps
                // below take down everything shown.
                bool asked = settings == null || settings.ShowThroughWalls.Value;
                foreach ((Container chest, ChestHighlight.Kind kind) in lit)
                {
                    if (chest && asked)
                    {
                        // The way is a placeholder here; the real one is chosen below once the
                        // outline's state is known.
                        wanted[chest] = new ThroughWallsLook(ThroughWallsWay.None, (int)kind);
                    }
                }
                // With nothing wanted and nothing shown, the outline check and the diff are both
                // skipped.
                if (wanted.Count == 0 && shown.Count == 0)
                {
                    return;
                }
                float now = Time.unscaledTime;
                if (now >= nextCheck)
                {
                    nextCheck = now + CheckSeconds;
                    outline.Check();
                }
                var capability = wanted.Count == 0 ? OptionalCapabilityState.Absent : outline.State;
                keys.Clear();
                keys.AddRange(wanted.Keys);
                foreach (Container chest in keys)
                {
                    // Each chest's way is chosen from the outline's capability, its failure state,
                    // whether it lacks an outline for this chest, and whether markers have failed.
                    var way = ThroughWallsChoice.For(true, capability, outline.Failed,
                        outline.Missing(chest), markersFailed);
                    wanted[chest] = new ThroughWallsLook(way, wanted[chest].Kind);
                }
                keys.Clear();
                // Stale entries are removed before the diff so it sees them as not shown and can
                // show them again, possibly by another way.
                foreach (KeyValuePair<Container, ThroughWallsLook> was in shown)
                {
                    // A live chest stays unless it is outlined and the outline no longer holds.
                    if (was.Key && (was.Value.Way != ThroughWallsWay.Outline || outline.Holds(was.Key)))
                    {
                        continue;
                    }
                    keys.Add(was.Key);
                }
                foreach (Container gone in keys)
                {
                    var way = shown[gone].Way;
                    shown.Remove(gone);
                    if (way == ThroughWallsWay.Outline)
                    {
                        outline.Hide(gone);
                    }
                    else
                    {
                        markers.Hide(gone);
                    }
                    // The outline forgets a chest only when the chest is destroyed or no longer
                    // wanted.
                    if (!gone || !wanted.ContainsKey(gone))
                    {
                        outline.Forget(gone);
                    }
                }
                // The difference between shown and wanted is split into hides, recolours and
                // shows.
                var changes = ThroughWallsChanges<Container>.Between(shown, wanted);
                if (!changes.None)
                {
                    Apply(changes);
                }
                // Markers pulse even on frames that change nothing.
                markers.Frame(now);
            }
            catch (Exception error) when (OptionalFailure.Recoverable(error))
            {
                // Off for the session and the chests keep their glow.
                off = true;
                DisplayFaults.Add(DisplayPart.ThroughWalls);
                log.LogWarning("Showing glowing chests through walls turned off after " + error.GetType().Name
                    + ": " + error.Message + "; chests still glow.");
                // Failures inside this cleanup are swallowed so they cannot escape Frame.
                try { Clear(); } catch (Exception cleanup) when (OptionalFailure.Recoverable(cleanup)) { }
            }
        }

        /// <summary>
        /// Hides run before recolours and shows. Each entry is recorded in shown with its way, so a
        /// later hide goes through the same path it was shown by.
        /// </summary>
        void Apply(ThroughWallsChanges<Container> changes)
        {
            // Places are worked out once, for every chest marked in this pass.
            Dictionary<Container, StackPlace> places = null;
            foreach (Container gone in changes.Hide)
            {
                var was = shown[gone].Way;
                shown.Remove(gone);
                if (was == ThroughWallsWay.Outline)
                {
                    outline.Hide(gone);
                }
                else
                {
                    markers.Hide(gone);
                }
                // A chest hidden here but still wanted keeps its outline record.
                if (!wanted.ContainsKey(gone))
                {
                    outline.Forget(gone);
                }
            }
            foreach (var recoloured in changes.Recolor)
            {
                Color colour = ChestHighlight.ColorOf((ChestHighlight.Kind)recoloured.Value.Kind);
                if (recoloured.Value.Way == ThroughWallsWay.Outline)
                {
                    outline.Recolor(recoloured.Key, colour);
                }
                else
                {
                    markers.Recolor(recoloured.Key, colour);
                }
                shown[recoloured.Key] = recoloured.Value;
            }
            foreach (var asked in changes.Show)
            {
                Container chest = asked.Key;
                Color color = ChestHighlight.ColorOf((ChestHighlight.Kind)asked.Value.Kind);
                if (asked.Value.Way == ThroughWallsWay.Outline)
                {
                    outline.Show(chest, color);
                    // Not counted as shown unless the outline took.
                    if (!outline.Holds(chest))
                    {
                        continue;
                    }
                }
                else
                {
                    if (markersFailed)
                    {
                        continue;
                    }
                    // Places are worked out lazily from every marker chest in this batch together,
                    // not one chest at a time; a chest missing from the result gets the default
                    // place.
                    if (places == null)
                    {
                        var chests = new List<Container>();
                        foreach (var each in changes.Show)
                        {
                            if (each.Value.Way == ThroughWallsWay.Marker)
                            {
                                chests.Add(each.Key);
                            }
                        }
                        places = ChestStackPlaces.Of(chests);
                    }
                    places.TryGetValue(chest, out StackPlace place);
                    // A null label from ChestPlaceText gives a diamond without a tag.
                    markers.Show(chest, color, ChestPlaceText.Marker(place));
                }
                shown[chest] = asked.Value;
            }
        }

        /// <summary>
        /// Acts only on the first failure. Marker entries are removed from shown, so the next
        /// Frame's diff no longer counts those chests as shown.
        /// </summary>
        void MarkersFailed(Exception error)
        {
            if (markersFailed)
            {
                return;
            }
            markersFailed = true;
            DisplayFaults.Add(DisplayPart.ThroughWalls);
            log.LogWarning("Chest markers turned off after " + error.GetType().Name + ": " + error.Message
                + "; chests still glow.");
            // Taken down rather than left.
            markers.Clear();
            // Enumerated over a copy so the chests can be taken back out of the same dictionary.
            foreach (Container chest in new List<Container>(shown.Keys))
            {
                if (shown[chest].Way == ThroughWallsWay.Marker)
                {
                    shown.Remove(chest);
                }
            }
        }

        internal void Clear()
        {
            outline.Clear();
            markers.Clear();
            shown.Clear();
            wanted.Clear();
        }

        /// <summary>
        /// One diagnostic line, for example "shown=2; markers=1; ..." followed by the outline's own
        /// status and any failure flags.
        /// </summary>
        internal string Status()
        {
            return "shown=" + shown.Count + "; markers=" + markers.Count + "; " + outline.Status()
                + (markersFailed ? "; markers failed" : "") + (off ? "; off" : "");
        }
    }
}
