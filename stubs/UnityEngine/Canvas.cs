// Stand-in for UnityEngine's UI base: Canvas, CanvasGroup, CanvasRenderer, RectTransform and RectTransformUtility (Unity engine).

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public int sortingOrder { get; set; }
        public float planeDistance { get; set; } = 100f;
        // Root: no enabled canvas above it in the hierarchy.
        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; !(t is null); t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c.enabled) return false;
                return true;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        private Color _color = Color.white;
        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }
        public void SetColor(Color color) => _color = color;
        public Color GetColor() => _color;
        public void SetAlpha(float alpha) => _color.a = alpha;
        public float GetAlpha() => _color.a;
        // Its own alpha times the alphas of the canvas groups above it (up to one that ignores its parents).
        public float GetInheritedAlpha()
        {
            float a = _color.a;
            for (var t = transform; !(t is null); t = t.parent)
                if (t.GetComponent<CanvasGroup>() is CanvasGroup g && g.enabled) { a *= g.alpha; if (g.ignoreParentGroups) break; }
            return a;
        }
    }

    // The rect is worked out from the parent's rect, the anchors, the pivot and sizeDelta; a root canvas's rect
    // (screen-space) is the screen. anchoredPosition is kept in localPosition, as Unity does.
    public class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f), _sizeDelta = new Vector2(100f, 100f);

        private Canvas ScreenCanvas => GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace && c.isRootCanvas ? c : null;
        private Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;
        private Vector2 AnchorRef
        {
            get
            {
                if (!(parent is RectTransform p)) return Vector2.zero;
                var pr = p.rect;
                return pr.position + Vector2.Scale(pr.size, _anchorMin + Vector2.Scale(_anchorMax - _anchorMin, _pivot));
            }
        }
        public Rect rect
        {
            get
            {
                Vector2 size;
                if (ScreenCanvas is Canvas c) size = new Vector2(Screen.width, Screen.height) / Mathf.Max(c.scaleFactor, 1e-4f);
                else size = _sizeDelta + Vector2.Scale(ParentSize, _anchorMax - _anchorMin);
                return new Rect(-Vector2.Scale(_pivot, size), size);
            }
        }
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorRef;
            set { var a = AnchorRef + value; localPosition = new Vector3(a.x, a.y, localPosition.z); }
        }
        public Vector3 anchoredPosition3D
        {
            get { var a = anchoredPosition; return new Vector3(a.x, a.y, localPosition.z); }
            set { anchoredPosition = value; localPosition = new Vector3(localPosition.x, localPosition.y, value.z); }
        }
        private void Keep(System.Action change) { var a = anchoredPosition; change(); anchoredPosition = a; }
        public Vector2 pivot { get => _pivot; set => Keep(() => _pivot = value); }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set { var d = value - offsetMin; _sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set { var d = value - offsetMax; _sizeDelta += d; anchoredPosition += Vector2.Scale(d, _pivot); }
        }
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin); fourCornersArray[1] = new Vector3(r.xMin, r.yMax);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax); fourCornersArray[3] = new Vector3(r.xMax, r.yMin);
        }
        // A screen-space root canvas is placed over the screen (overlay: world units are pixels) or in front of its camera.
        private void PlaceRoots()
        {
            for (Transform t = this; !(t is null); t = t.parent)
            {
                if (!(t is RectTransform r) || !(r.ScreenCanvas is Canvas c)) continue;
                var size = r.rect.size;
                if (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera != null)
                {
                    var cam = c.worldCamera;
                    r.position = cam.transform.position + cam.transform.forward * c.planeDistance;
                    r.rotation = cam.transform.rotation;
                    r.localScale = Vector3.one * (2f * c.planeDistance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(size.y, 1f));
                }
                else { r.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f); r.rotation = Quaternion.identity; r.localScale = Vector3.one * c.scaleFactor; }
            }
        }
        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // Here it also moves, turns and scales each screen-space root canvas above this rect
            // before reading the corners, since nothing else places them; in Unity the canvas
            // keeps its own transform placed and GetWorldCorners only reads.
            PlaceRoots();
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int i = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            var min = _anchorMin; var max = _anchorMax; min[i] = max[i] = end ? 1f : 0f;
            _anchorMin = min; _anchorMax = max;
            var s = _sizeDelta; s[i] = size; _sizeDelta = s;
            var a = anchoredPosition; a[i] = end ? -inset - size * (1f - _pivot[i]) : inset + size * _pivot[i];
            anchoredPosition = a;
        }
        /// <summary>
        /// Empty in this stub: rect and the anchored position are worked out from the fields on
        /// every read, so there is nothing to refresh, whereas Unity recalculates the transform's
        /// layout data here.
        /// </summary>
        public void ForceUpdateRectTransforms() { }
    }

    public static class RectTransformUtility
    {
        // Without a camera (overlay canvases) world space is screen space.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null)
        {
            var c = new Vector3[4];
            rect.GetWorldCorners(c);
            Vector2 a = WorldToScreenPoint(cam, c[0]), b = WorldToScreenPoint(cam, c[2]);
            return screenPoint.x >= Mathf.Min(a.x, b.x) && screenPoint.x <= Mathf.Max(a.x, b.x) && screenPoint.y >= Mathf.Min(a.y, b.y) && screenPoint.y <= Mathf.Max(a.y, b.y);
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 w = cam == null ? (Vector3)screenPoint : cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, cam.WorldToScreenPoint(rect.position).z));
            localPoint = rect.InverseTransformPoint(w);
            // Always true here, with the point taken at the rect's depth from the camera; Unity
            // returns false when the ray through the screen point misses the rect's plane.
            return true;
        }
    }
}
