// Stand-in for the Unity player's main loop and coroutine scheduler, written from the plug-in's calls.
// The start program plays the engine through Host: it runs frames, holds keys and moves the pointer.
using System.Collections;

namespace UnityEngine
{
    /// <summary>The engine's side: runs frames over every live object and feeds Input.</summary>
    public static class Host
    {
        private static readonly List<GameObject> objects = new();
        private static readonly List<MonoBehaviour> behaviours = new();
        private static readonly List<(Object Target, double At)> doomed = new();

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
            foreach (MonoBehaviour b in frame) RunInvokes(b);
            foreach (MonoBehaviour b in frame) Resume(b, false);
            foreach (MonoBehaviour b in frame)
                if (b.started && b.isActiveAndEnabled) Lifecycle.Call(b, "LateUpdate");
            Canvas.SendWillRenderCanvases();
            foreach (MonoBehaviour b in frame) Resume(b, true);
            FinishDestroys();
        }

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
            Time.Reset();
        }

        private static void RunInvokes(MonoBehaviour b)
        {
            if (b.destroyed || b.invokes.Count == 0 || !b.gameObject.activeInHierarchy) return;
            foreach (var call in b.invokes.ToArray())
            {
                if (Time.now < call.At) continue;
                b.invokes.Remove(call);
                if (call.Repeat >= 0f) b.invokes.Add((call.Method, call.At + Math.Max(call.Repeat, 1e-3f), call.Repeat));
                Lifecycle.Call(b, call.Method);
            }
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
                yieldedFrame = Time.frameCount;
                if (current is WaitForSeconds seconds) until = Time.now + seconds.seconds;
                return;
            }
            Stop();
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
