// Stand-in for the Unity player's main loop and coroutine scheduler, written from the plug-in's calls.
// The start program plays the engine through Host: it runs frames, holds keys and moves the pointer.
using System.Collections;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>The engine's side: runs frames over every live object and feeds Input.</summary>
    public static class Host
    {
        private static readonly List<GameObject> objects = new();
        private static readonly List<MonoBehaviour> behaviours = new();
        private static readonly List<(Object Target, double At)> doomed = new();
        private static List<GameObject> hoverChain = new();

        /// <summary>The pointer in screen pixels (origin bottom left), read by Input.mousePosition.</summary>
        public static Vector3 Pointer { get; set; }

        /// <summary>Root GameObjects that are not destroyed, in creation order.</summary>
        public static IEnumerable<GameObject> Roots => objects.Where(g => !g.destroyed && g.transform.parentTransform == null).ToArray();

        /// <summary>The keys (mouse buttons are KeyCode.Mouse0…) are held during the next frame only.</summary>
        public static void Hold(IEnumerable<KeyCode> keys) => Input.next.UnionWith(keys);

        /// <summary>Runs one frame of the given length: Start, Update, coroutines, LateUpdate, canvases, end of frame, destroys.</summary>
        public static void Step(float seconds)
        {
            Time.Advance(seconds);
            Input.Advance();
            MonoBehaviour[] frame = behaviours.ToArray();
            foreach (MonoBehaviour b in frame)
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Lifecycle.Call(b, "Start");
                }
            foreach (MonoBehaviour b in frame)
                if (b.started && b.isActiveAndEnabled) Lifecycle.Call(b, "Update");
            foreach (MonoBehaviour b in frame) Resume(b, false);
            foreach (MonoBehaviour b in frame)
                if (b.started && b.isActiveAndEnabled) Lifecycle.Call(b, "LateUpdate");
            Canvas.SendWillRenderCanvases();
            foreach (MonoBehaviour b in frame) Resume(b, true);
            FinishDestroys();
        }

        /// <summary>The UI object the pointer is over (set by Hover, Click, Drag and Scroll), or null.</summary>
        public static GameObject Hovered => hoverChain.FirstOrDefault(g => g)!;

        /// <summary>Whether a part can be seen: its GameObject is active, it is enabled and no CanvasGroup above hides it.</summary>
        public static bool Visible(Component part)
            => part && part.gameObject.activeInHierarchy && (part is not Behaviour b || b.enabled)
               && CanvasGroup.Allows(part.gameObject, g => g.alpha > 0f);

        /// <summary>The visible UI texts under the roots, in hierarchy order.</summary>
        public static IEnumerable<Graphic> VisibleTexts()
            => Roots.SelectMany(root => GameObject.Walk(root.transform, false))
                .SelectMany(g => g.GetComponents<Graphic>())
                .Where(g => g is Text && Visible(g) && Shown(g).Length != 0);

        /// <summary>What a text graphic shows, without rich-text tags.</summary>
        public static string Shown(Graphic text)
        {
            string raw = text is Text t ? t.text : "";
            return System.Text.RegularExpressions.Regex.Replace(raw, "</?(color|b|i|size)(=[^>]*)?>", "").Trim();
        }

        /// <summary>The control (the nearest Selectable from the text up its parents) whose visible text reads the label
        /// (case ignored), or null.</summary>
        public static Selectable Control(string label)
            => VisibleTexts().Where(t => string.Equals(Shown(t), label.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(t => t.GetComponentInParent<Selectable>()).FirstOrDefault(s => s)!;

        /// <summary>Moves the pointer onto the object (the centre of its rectangle) and sends pointer exit and enter
        /// events to the objects left and entered, from the innermost up, as Unity does. Null moves it off the UI.</summary>
        public static void Hover(GameObject target)
        {
            if (target && target.transform is RectTransform rect) Pointer = rect.TransformPoint(rect.rect.center);
            var chain = new List<GameObject>();
            for (Transform? t = target ? target.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            PointerEventData data = Pointing(PointerEventData.InputButton.Left);
            data.pointerEnter = target;
            foreach (GameObject left in hoverChain.Where(g => g && !chain.Contains(g)).ToArray())
                ExecuteEvents.Execute<IPointerExitHandler>(left, data, (h, d) => h.OnPointerExit((PointerEventData)d));
            GameObject[] entered = chain.Where(g => !hoverChain.Contains(g)).ToArray();
            hoverChain = chain;
            foreach (GameObject entering in entered)
                ExecuteEvents.Execute<IPointerEnterHandler>(entering, data, (h, d) => h.OnPointerEnter((PointerEventData)d));
        }

        /// <summary>A click on the object: hover, pointer down, up, then click on the first object from it up its parents
        /// that takes clicks. False (and nothing sent) if it is hidden or a CanvasGroup blocks the pointer.</summary>
        public static bool Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            if (!Reachable(target)) return false;
            Hover(target);
            PointerEventData data = Pointing(button);
            data.pointerEnter = target;
            data.pressPosition = data.position;
            data.eligibleForClick = true;
            data.clickCount = 1;
            data.clickTime = Time.unscaledTime;
            GameObject pressed = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(target, data, (h, d) => h.OnPointerDown((PointerEventData)d));
            GameObject clicked = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            data.pointerPress = pressed ? pressed : clicked;
            data.rawPointerPress = target;
            if (pressed) ExecuteEvents.Execute<IPointerUpHandler>(pressed, data, (h, d) => h.OnPointerUp((PointerEventData)d));
            return clicked && ExecuteEvents.Execute<IPointerClickHandler>(clicked, data, (h, d) => h.OnPointerClick((PointerEventData)d));
        }

        /// <summary>A left-button drag from the object's centre to a screen point: begin, one drag step, a frame, end.</summary>
        public static bool Drag(GameObject target, Vector2 to)
        {
            if (!Reachable(target)) return false;
            Hover(target);
            GameObject dragged = ExecuteEvents.GetEventHandler<IDragHandler>(target);
            if (!dragged) return false;
            PointerEventData data = Pointing(PointerEventData.InputButton.Left);
            data.pressPosition = data.position;
            data.pointerDrag = dragged;
            ExecuteEvents.Execute<IBeginDragHandler>(dragged, data, (h, d) => h.OnBeginDrag((PointerEventData)d));
            data.dragging = true;
            data.delta = to - data.position;
            data.position = to;
            Pointer = to;
            ExecuteEvents.Execute<IDragHandler>(dragged, data, (h, d) => h.OnDrag((PointerEventData)d));
            // The engine ends a drag in a later frame than its moves, so one frame runs between them.
            Step(Time.unscaledDeltaTime);
            data.dragging = false;
            ExecuteEvents.Execute<IEndDragHandler>(dragged, data, (h, d) => h.OnEndDrag((PointerEventData)d));
            return true;
        }

        /// <summary>Turns the wheel over the object (positive is up): the first object from it up its parents that
        /// scrolls gets the event.</summary>
        public static bool Scroll(GameObject target, float notches)
        {
            if (!Reachable(target)) return false;
            Hover(target);
            PointerEventData data = Pointing(PointerEventData.InputButton.Left);
            data.scrollDelta = new Vector2(0f, notches);
            return ExecuteEvents.ExecuteHierarchy<IScrollHandler>(target, data, (h, d) => h.OnScroll((PointerEventData)d));
        }

        /// <summary>Types into the focused input field, character by character ('\n' is Enter, held as Return, '\b' backspace).
        /// False if no field has focus.</summary>
        public static bool Type(string text)
        {
            GameObject selected = EventSystem.current.currentSelectedGameObject;
            InputField field = selected && selected.GetComponent<InputField>() is { } chosen && chosen.isFocused
                ? chosen
                : Live<InputField>(false).FirstOrDefault(f => f.isFocused)!;
            if (!field) return false;
            foreach (char c in text)
            {
                // Enter is the Return key going down in this frame, as the engine reports it while the field reads it.
                if (c is '\n' or '\r') Input.held.Add(KeyCode.Return);
                field.Type(c);
            }
            return true;
        }

        private static bool Reachable(GameObject target)
            => target && target.activeInHierarchy && CanvasGroup.Allows(target, g => g.blocksRaycasts);

        private static PointerEventData Pointing(PointerEventData.InputButton button)
            => new(EventSystem.current) { button = button, position = Pointer, pointerId = -1 };

        /// <summary>Destroys every object and clears the clock and input, for a fresh run in the same process.</summary>
        public static void Reset()
        {
            foreach (GameObject root in Roots) root.DestroyNow();
            objects.Clear();
            behaviours.Clear();
            doomed.Clear();
            Input.held.Clear();
            Input.before.Clear();
            Input.next.Clear();
            Pointer = Vector3.zero;
            hoverChain = new List<GameObject>();
            EventSystem.current = null!;
            Time.Reset();
        }

        private static void Resume(MonoBehaviour b, bool endOfFrame)
        {
            if (b.destroyed || b.routines.Count == 0) return;
            foreach (Coroutine routine in b.routines.ToArray())
                if (!routine.done && routine.Ready(endOfFrame)) routine.Resume();
        }

        private static void FinishDestroys()
        {
            foreach (var entry in doomed.ToArray())
            {
                if (entry.At > Time.now + 1e-9) continue;
                doomed.Remove(entry);
                if (entry.Target) entry.Target.DestroyNow();
            }
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        internal static void QueueDestroy(Object target, float delay) => doomed.Add((target, Time.now + Math.Max(0f, delay)));

        internal static void Created(GameObject gameObject) => objects.Add(gameObject);

        internal static void Added(MonoBehaviour behaviour) => behaviours.Add(behaviour);

        internal static List<Transform> RootTransforms() => Roots.Select(g => g.transform).ToList();

        /// <summary>Live objects of a type: GameObjects, or components on GameObjects (active ones unless asked).</summary>
        internal static IEnumerable<T> Live<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject g in objects.ToArray())
            {
                if (g.destroyed || !includeInactive && !g.activeInHierarchy) continue;
                if (g is T whole) yield return whole;
                foreach (Component c in g.components.ToArray())
                    if (!c.destroyed && c is T found) yield return found;
            }
        }
    }

    public class YieldInstruction { }

    /// <summary>A running coroutine: a stack of enumerators (nested ones and custom yield instructions on top) and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly IEnumerator first;
        private readonly Stack<IEnumerator> stack = new();
        private readonly List<Coroutine> waiters = new();
        private object? waitingFor;
        private int yieldedFrame;
        private double until;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            first = routine;
            stack.Push(routine);
        }

        internal bool Runs(IEnumerator routine) => ReferenceEquals(first, routine);

        internal bool Ready(bool endOfFrame) => waitingFor switch
        {
            WaitForEndOfFrame => endOfFrame,
            _ when endOfFrame => false,
            WaitForSeconds wait => Time.now + 1e-9 >= until,
            Coroutine other => other.done,
            _ => Time.frameCount > yieldedFrame,
        };

        /// <summary>Runs the coroutine up to its next wait (or its end).</summary>
        internal void Resume()
        {
            while (stack.Count != 0 && !done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                object? current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waitingFor = current;
                if (current is Coroutine other && !other.done) other.waiters.Add(this);
                yieldedFrame = Time.frameCount;
                if (current is WaitForSeconds seconds) until = Time.now + seconds.seconds;
                return;
            }
            Stop();
            // A coroutine that waits for this one goes on at once, in the same frame.
            foreach (Coroutine waiter in waiters)
                if (!waiter.done && ReferenceEquals(waiter.waitingFor, this)) waiter.Resume();
        }

        internal void Stop()
        {
            done = true;
            owner.routines.Remove(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object? Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) => waitTime = time;
        private double? deadline;

        public override bool keepWaiting
        {
            get
            {
                deadline ??= Time.real + waitTime;
                if (Time.real + 1e-9 < deadline) return true;
                deadline = null;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => predicate();
    }
}
