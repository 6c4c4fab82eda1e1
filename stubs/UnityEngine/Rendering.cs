// Stand-in for Unity's Canvas, CanvasGroup, Camera and RectTransformUtility, written from the plug-in's calls.
// Nothing is drawn: a canvas over the screen is a 1920×1080 rectangle whose coordinates are screen pixels.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        /// <summary>Raised once per frame by Host.Step, after LateUpdate, before the end of the frame.</summary>
        public static event WillRenderCanvases? willRenderCanvases;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public bool overridePixelPerfect { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public Camera worldCamera { get; set; } = null!;
        public string sortingLayerName { get; set; } = "Default";

        public bool isRootCanvas => transform.parent is not { } p || p.GetComponentInParent<Canvas>(true) is not { } c || !c;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform? t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is { } c && c) root = c;
                return root;
            }
        }

        public static void ForceUpdateCanvases() { }

        internal static void SendWillRenderCanvases()
        {
            try { willRenderCanvases?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }

        /// <summary>Whether the groups over a GameObject let it be seen, touched or used.</summary>
        internal static bool Allows(GameObject target, Func<CanvasGroup, bool> test)
        {
            for (Transform? t = target.transform; t != null; t = t.parent)
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!test(group)) return false;
                    if (group.ignoreParentGroups) return true;
                }
            return true;
        }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Host.Live<Camera>(false).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"))!;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        /// <summary>Perspective projection: x, y in screen pixels, z the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float focal = pixelHeight * 0.5f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float depth = Math.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(pixelWidth * 0.5f + local.x * focal / depth, pixelHeight * 0.5f + local.y * focal / depth, local.z);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>A screen point in the rectangle's own coordinates (overlay canvases: screen pixels are world units).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null!);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
    }
}
