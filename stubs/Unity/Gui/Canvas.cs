// Stand-in for the Unity engine: the canvas side of UGUI that lives in UnityEngine: Canvas, CanvasGroup,
// CanvasRenderer, RenderMode, RectTransform and RectTransformUtility. Nothing is drawn; a RectTransform
// works out its rectangle from anchors, pivot and size within its parent (a root canvas covers the screen).
using System;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;

        public bool isRootCanvas => ParentCanvas() == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas c = this;
                for (Canvas p = ParentCanvas(); p != null; p = p.ParentCanvas()) c = p;
                return c;
            }
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which brings the layout and geometry of every
        /// canvas up to date.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }

        private Canvas ParentCanvas()
        {
            Transform parent = transform.parent;
            return parent != null ? parent.GetComponentInParent<Canvas>() : null;
        }
    }

    // The per-object draw state of a UI graphic: its color and alpha, held as set.
    public sealed class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;

        public bool cull { get; set; }

        public void SetColor(Color color) => m_Color = color;

        public Color GetColor() => m_Color;

        public void SetAlpha(float alpha) => m_Color.a = alpha;

        public float GetAlpha() => m_Color.a;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class RectTransform : Transform
    {
        public enum Edge
        {
            Left,
            Right,
            Top,
            Bottom,
        }

        public enum Axis
        {
            Horizontal,
            Vertical,
        }

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_AnchoredPosition;

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set { m_AnchorMin = value; Place(); }
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set { m_AnchorMax = value; Place(); }
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set { m_Pivot = value; Place(); }
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set { m_SizeDelta = value; Place(); }
        }

        public Vector2 anchoredPosition
        {
            get => m_AnchoredPosition;
            set { m_AnchoredPosition = value; Place(); }
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                Place();
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                Place();
            }
        }

        // The rectangle in the transform's own space, its origin at the pivot.
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++)
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = ParentSize();
            Vector2 s = m_SizeDelta;
            s[i] = size - parentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = s;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1f : 0f;
            Vector2 min = m_AnchorMin, max = m_AnchorMax, s = m_SizeDelta, pos = m_AnchoredPosition;
            min[axis] = anchor;
            max[axis] = anchor;
            s[axis] = size;
            pos[axis] = end ? -inset - size * (1f - m_Pivot[axis]) : inset + size * m_Pivot[axis];
            m_AnchorMin = min;
            m_AnchorMax = max;
            m_SizeDelta = s;
            m_AnchoredPosition = pos;
            Place();
        }

        private Vector2 Size()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas != null && canvas.renderMode != RenderMode.WorldSpace && canvas.isRootCanvas)
                return new Vector2(Screen.width, Screen.height) / Mathf.Max(canvas.scaleFactor, 0.0001f);
            return m_SizeDelta + Vector2.Scale(m_AnchorMax - m_AnchorMin, ParentSize());
        }

        private Vector2 ParentSize() => parent is RectTransform p ? p.Size() : Vector2.zero;

        // Puts the pivot where anchors and anchored position say, inside the parent's rectangle.
        private void Place()
        {
            if (!(parent is RectTransform p)) return;
            Rect pr = p.rect;
            Vector2 anchor = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
            Vector2 local = new Vector2(pr.x + anchor.x * pr.width, pr.y + anchor.y * pr.height) + m_AnchoredPosition;
            localPosition = new Vector3(local.x, local.y, localPosition.z);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Always false in this stub, whatever the point, unlike Unity, which reports whether the
        /// point falls inside the rectangle.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => false;

        /// <summary>
        /// Always false here too, and the camera is ignored.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => false;

        /// <summary>
        /// The camera is ignored, and the screen point is taken as a world point. Unity instead
        /// casts a ray through the point (from the camera, or straight along z when it is null)
        /// onto the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam,
            out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            Vector3 p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }
    }
}
