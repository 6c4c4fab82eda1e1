// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour),
// written from the plug-in's calls. Objects live in memory; Host.Step runs their frame calls.
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int lastId;
        [NonSerialized] private readonly int id = ++lastId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName = "";

        public string name { get => GetName(); set => SetName(value ?? ""); }
        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value;

        public int GetInstanceID() => id;

        private static bool Alive(Object? o) => o is not null && !o.destroyed;

        public static implicit operator bool(Object? o) => Alive(o);
        public static bool operator ==(Object? a, Object? b)
        {
            if (a is null || b is null) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object => (T)Cloning.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloning.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloning.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloning.Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloning.Clone(original, parent, true, (position, rotation));
        public static Object Instantiate(Object original) => Cloning.Clone(original, null, false, null);

        /// <summary>Queues the object to be destroyed at the end of the frame (after t seconds of game time).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj) Host.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here and anything is destroyed at once, while Unity
        /// refuses to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj) obj.DestroyNow();
        }

        /// <summary>There are no scenes: everything stays loaded.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() => destroyed = true;

        /// <summary>
        /// sortMode is not used here: objects come back in the order the host lists them, while
        /// Unity sorts them by instance ID when asked for FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Host.Live<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T FindObjectOfType<T>() where T : Object => Host.Live<T>(false).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new();
        [NonSerialized] private bool selfActive = true, dying;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(new Transform());
            Host.Created(this);
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any integer is stored here, while Unity only accepts layers 0 to 31 and logs an error
        /// for others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set and compared here, while Unity throws when a tag that is not
        /// defined in the tag manager is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !destroyed && selfActive && (transform.parent is not { } p || p.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            Lifecycle.Refresh(this);
        }

        internal void SetActiveQuietly(bool value) => selfActive = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent need in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type required in new[] { need.m_Type0, need.m_Type1, need.m_Type2 })
                    if (required != null && GetComponent(required) == null) AddComponent(required);
            if (componentType == typeof(RectTransform))
            {
                if (transform is RectTransform rect) return rect;
                return transform.BecomeRect();
            }
            if (componentType == typeof(Transform)) return transform;
            if (Attribute.IsDefined(componentType, typeof(DisallowMultipleComponent), true) && GetComponent(componentType) is { } existing)
                return existing;
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            Lifecycle.Refresh(component);
            return component;
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) Host.Added(behaviour);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T))!;
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c))!;
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault()!;
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
            => Walk(transform, includeInactive).SelectMany(g => g.components).FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c))!;
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => Walk(transform, includeInactive).SelectMany(g => g.components.Where(c => !c.destroyed).OfType<T>()).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault()!;
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform? t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    found.AddRange(t.gameObject.components.Where(c => !c.destroyed).OfType<T>());
            return found.ToArray();
        }

        /// <summary>This object and its descendants, depth first (inactive branches only when asked).</summary>
        internal static IEnumerable<GameObject> Walk(Transform root, bool includeInactive)
        {
            if (root.destroyed || !includeInactive && !root.gameObject.activeInHierarchy) yield break;
            yield return root.gameObject;
            foreach (Transform child in root.children.ToArray())
                foreach (GameObject g in Walk(child, includeInactive))
                    yield return g;
        }

        internal override void DestroyNow()
        {
            if (destroyed || dying) return;
            dying = true;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.Skip(1).Reverse().ToArray()) c.DestroyNow();
            transform.Detach();
            transform.destroyed = destroyed = true;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner = null!;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string tag) => owner.CompareTag(tag);

        internal override string GetName() => owner is null ? base.GetName() : owner.name;
        internal override void SetName(string value)
        {
            if (owner is null) base.SetName(value);
            else owner.name = value;
        }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => owner.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public Component[] GetComponents(Type type) => owner.GetComponents(type);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => owner.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform takes its whole GameObject down in this stub, while Unity
            // refuses with an error and leaves both alive.
            if (this is Transform)
            {
                owner.DestroyNow();
                return;
            }
            Lifecycle.Gone(this);
            destroyed = true;
            owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Lifecycle.Refresh(this);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, enabledCalled, started;
        [NonSerialized] internal readonly List<Coroutine> routines = new();
        /// <summary>Runs the routine up to its first yield now; Host.Step resumes it. Inactive objects cannot start one.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null!;
            }
            var coroutine = new Coroutine(this, routine);
            routines.Add(coroutine);
            coroutine.Resume();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in routines.ToArray())
                if (c.Runs(routine)) c.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in routines.ToArray()) c.Stop();
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) => m_Type1 = requiredComponent2;
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) => m_Type2 = requiredComponent3;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>Calls the message methods (Awake, OnEnable, Start, …) that scripts declare, as Unity does by name.</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo?> Methods = new();

        internal static MethodInfo? Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out MethodInfo? found)) return found;
            for (Type? t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            Methods[(type, name)] = found;
            return found;
        }

        /// <summary>Calls the named method if the script has it; a thrown exception is logged, as Unity does.</summary>
        internal static object? Call(MonoBehaviour target, string name)
        {
            MethodInfo? method = Find(target.GetType(), name);
            if (method == null) return null;
            try
            {
                object? result = method.Invoke(target, null);
                if (result is IEnumerator routine && name == "Start")
                    target.StartCoroutine(routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        /// <summary>Brings a GameObject's scripts and those below it in line with its active state.</summary>
        internal static void Refresh(GameObject root)
        {
            foreach (GameObject g in GameObject.Walk(root.transform, true).ToArray())
                foreach (Component c in g.components.ToArray())
                    Refresh(c);
        }

        internal static void Refresh(Component component)
        {
            if (component is not MonoBehaviour b || b.destroyed) return;
            bool active = b.gameObject.activeInHierarchy;
            if (active && !b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
                if (b.destroyed) return;
            }
            bool on = b.awoken && b.isActiveAndEnabled;
            if (on && !b.enabledCalled)
            {
                b.enabledCalled = true;
                Call(b, "OnEnable");
            }
            else if (!on && b.enabledCalled)
            {
                b.enabledCalled = false;
                Call(b, "OnDisable");
            }
            if (!active) b.StopAllCoroutines();
        }

        internal static void Gone(Component component)
        {
            if (component is not MonoBehaviour b) return;
            if (b.enabledCalled)
            {
                b.enabledCalled = false;
                Call(b, "OnDisable");
            }
            b.StopAllCoroutines();
            if (b.awoken) Call(b, "OnDestroy");
        }
    }
}
