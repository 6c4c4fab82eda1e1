// Stand-in for Unity's Transform and RectTransform, written from the plug-in's calls.
// Holds the hierarchy and the local placement; world values and UI rectangles are worked out from them.
using System.Collections;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform? parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new();
        [NonSerialized] internal Vector3 m_LocalPosition;
        [NonSerialized] internal Quaternion m_LocalRotation = Quaternion.identity;
        [NonSerialized] internal Vector3 m_LocalScale = Vector3.one;

        public Transform parent { get => parentTransform!; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p != null && p.destroyed) p = null!;
            if (ReferenceEquals(p, parentTransform)) return;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            Detach();
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                rotation = worldRotation;
                Vector3 s = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Divide(worldScale.x, s.x), Divide(worldScale.y, s.y), Divide(worldScale.z, s.z));
                position = worldPosition;
            }
            Lifecycle.Refresh(gameObject);
        }

        private static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        internal void Detach()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        public Transform GetChild(int index) => children[index];

        /// <summary>Finds a child by name, or by a path of names such as "level_2/star".</summary>
        public Transform Find(string n)
        {
            Transform? at = this;
            foreach (string part in n.Split('/'))
            {
                at = at.children.FirstOrDefault(c => !c.destroyed && c.name == part);
                if (at == null) return null!;
            }
            return at;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform? t = this; t != null; t = t.parentTransform)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        private List<Transform> Siblings => parentTransform?.children ?? Host.RootTransforms();

        public int GetSiblingIndex() => Siblings.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place here, because only a parent's child list is
            // reordered; Unity also reorders root objects in the scene.
            if (parentTransform == null) return;
            List<Transform> list = parentTransform.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void DetachChildren()
        {
            foreach (Transform child in children.ToArray()) child.SetParent(null!, true);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public virtual Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        /// <summary>
        /// This stub maps the point in one step with the world rotation and the per-axis
        /// lossyScale. A non-uniformly scaled parent under a rotation therefore gives no skew here,
        /// unlike Unity, which applies the full local-to-world matrix.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(Divide(local.x, s.x), Divide(local.y, s.y), Divide(local.z, s.z));
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        /// <summary>AddComponent&lt;RectTransform&gt; replaces the plain Transform, keeping its place in the hierarchy.</summary>
        internal RectTransform BecomeRect()
        {
            var rect = new RectTransform { owner = gameObject, m_LocalRotation = m_LocalRotation, m_LocalScale = m_LocalScale };
            rect.parentTransform = parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(this)] = rect;
            foreach (Transform child in children)
            {
                child.parentTransform = rect;
                rect.children.Add(child);
            }
            children.Clear();
            parentTransform = null;
            rect.localPosition = m_LocalPosition;
            gameObject.components[0] = rect;
            destroyed = true;
            return rect;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        [SerializeField] private Vector2 m_AnchorMin = new(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new(0.5f, 0.5f);
        [SerializeField] private Vector2 m_Pivot = new(0.5f, 0.5f);
        [SerializeField] private Vector2 m_SizeDelta = new(100f, 100f);
        [SerializeField] private Vector2 m_AnchoredPosition;

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }

        public Vector3 anchoredPosition3D
        {
            get => new(m_AnchoredPosition.x, m_AnchoredPosition.y, m_LocalPosition.z);
            set { m_AnchoredPosition = value; m_LocalPosition.z = value.z; }
        }

        /// <summary>A root canvas drawn over the screen covers the screen.</summary>
        private bool ScreenSized => GetComponent<Canvas>() is { } canvas && canvas.isRootCanvas && canvas.renderMode != RenderMode.WorldSpace;

        private Rect ParentRect => parentTransform is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                return p.min + Vector2.Scale(p.size, Vector2.Lerp(m_AnchorMin, m_AnchorMax, m_Pivot));
            }
        }

        public Rect rect
        {
            get
            {
                // A root screen canvas always measures 1920 by 1080 here, whatever its scale
                // factor; in Unity its rect is the screen size divided by the canvas scale factor.
                Vector2 size = ScreenSized
                    ? new Vector2(Screen.width, Screen.height)
                    : Vector2.Scale(m_AnchorMax - m_AnchorMin, ParentRect.size) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (ScreenSized) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                Vector2 at = AnchorReference + m_AnchoredPosition;
                return new Vector3(at.x, at.y, m_LocalPosition.z);
            }
            set
            {
                m_AnchoredPosition = (Vector2)value - AnchorReference;
                m_LocalPosition.z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 shift = value - offsetMin;
                m_SizeDelta -= shift;
                m_AnchoredPosition += Vector2.Scale(shift, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 shift = value - offsetMax;
                m_SizeDelta += shift;
                m_AnchoredPosition += Vector2.Scale(shift, m_Pivot);
            }
        }

        /// <summary>Sets the size along one axis while keeping the anchors.</summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 delta = m_SizeDelta;
            delta[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = delta;
        }

        /// <summary>Corners in world space: bottom left, top left, top right, bottom right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin);
        }
    }
}
