// Stand-in for the Unity engine: the automatic layout behind GUILayout. In the Layout event every control
// adds an entry (its minimum and maximum size, stretch and margins) to the open group; at the end the
// groups share out their space, and in later events the controls take their rectangles back in order.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Type
        {
            fixedWidth,
            fixedHeight,
            minWidth,
            maxWidth,
            minHeight,
            maxHeight,
            stretchWidth,
            stretchHeight,
        }

        internal readonly Type type;
        internal float value;

        internal GUILayoutOption(Type type, float value)
        {
            this.type = type;
            this.value = value;
        }
    }

    internal class GUILayoutEntry
    {
        public float minWidth, maxWidth, minHeight, maxHeight;
        public Rect rect = new Rect(0f, 0f, 0f, 0f);
        public int stretchWidth, stretchHeight;
        public bool consideredForMargin = true;

        private GUIStyle m_Style = GUIStyle.none;

        public GUILayoutEntry(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style)
        {
            this.minWidth = minWidth;
            this.maxWidth = maxWidth;
            this.minHeight = minHeight;
            this.maxHeight = maxHeight;
            this.style = style ?? GUIStyle.none;
        }

        public GUILayoutEntry(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style,
            GUILayoutOption[] options) : this(minWidth, maxWidth, minHeight, maxHeight, style)
        {
            ApplyOptions(options);
        }

        public GUIStyle style
        {
            get => m_Style;
            set
            {
                m_Style = value ?? GUIStyle.none;
                ApplyStyleSettings(m_Style);
            }
        }

        public int marginLeft => consideredForMargin ? m_Style.margin.left : 0;
        public int marginRight => consideredForMargin ? m_Style.margin.right : 0;
        public int marginTop => consideredForMargin ? m_Style.margin.top : 0;
        public int marginBottom => consideredForMargin ? m_Style.margin.bottom : 0;

        public virtual void CalcWidth()
        {
        }

        public virtual void CalcHeight()
        {
        }

        public virtual void SetHorizontal(float x, float width)
        {
            rect.x = x;
            rect.width = width;
        }

        public virtual void SetVertical(float y, float height)
        {
            rect.y = y;
            rect.height = height;
        }

        protected virtual void ApplyStyleSettings(GUIStyle style)
        {
            stretchWidth = style.fixedWidth == 0f && style.stretchWidth ? 1 : 0;
            stretchHeight = style.fixedHeight == 0f && style.stretchHeight ? 1 : 0;
        }

        public virtual void ApplyOptions(GUILayoutOption[] options)
        {
            if (options == null) return;
            foreach (GUILayoutOption option in options)
            {
                if (option == null) continue;
                float v = option.value;
                switch (option.type)
                {
                    case GUILayoutOption.Type.fixedWidth:
                        minWidth = maxWidth = v;
                        stretchWidth = 0;
                        break;
                    case GUILayoutOption.Type.fixedHeight:
                        minHeight = maxHeight = v;
                        stretchHeight = 0;
                        break;
                    case GUILayoutOption.Type.minWidth:
                        minWidth = v;
                        if (maxWidth < minWidth) maxWidth = minWidth;
                        break;
                    case GUILayoutOption.Type.maxWidth:
                        maxWidth = v;
                        if (minWidth > maxWidth) minWidth = maxWidth;
                        stretchWidth = 0;
                        break;
                    case GUILayoutOption.Type.minHeight:
                        minHeight = v;
                        if (maxHeight < minHeight) maxHeight = minHeight;
                        break;
                    case GUILayoutOption.Type.maxHeight:
                        maxHeight = v;
                        if (minHeight > maxHeight) minHeight = maxHeight;
                        stretchHeight = 0;
                        break;
                    case GUILayoutOption.Type.stretchWidth:
                        stretchWidth = (int)v;
                        break;
                    case GUILayoutOption.Type.stretchHeight:
                        stretchHeight = (int)v;
                        break;
                }
            }
        }

        // Axis-neutral views used by the groups (horizontal: width, left/right; vertical: height, top/bottom).
        internal float Min(bool horizontal) => horizontal ? minWidth : minHeight;
        internal float Max(bool horizontal) => horizontal ? maxWidth : maxHeight;
        internal int Stretch(bool horizontal) => horizontal ? stretchWidth : stretchHeight;
        internal int MarginStart(bool horizontal) => horizontal ? marginLeft : marginTop;
        internal int MarginEnd(bool horizontal) => horizontal ? marginRight : marginBottom;

        internal void Calc(bool horizontal)
        {
            if (horizontal) CalcWidth();
            else CalcHeight();
        }

        internal void Set(bool horizontal, float pos, float size)
        {
            if (horizontal) SetHorizontal(pos, size);
            else SetVertical(pos, size);
        }
    }

    // A control whose text wraps: its height follows the width it is given.
    internal sealed class GUIWordWrapSizer : GUILayoutEntry
    {
        private readonly GUIContent m_Content;
        private readonly float m_ForcedMinWidth, m_ForcedMaxWidth, m_ForcedMinHeight, m_ForcedMaxHeight;

        public GUIWordWrapSizer(GUIStyle style, GUIContent content, GUILayoutOption[] options)
            : base(0f, 0f, 0f, 0f, style)
        {
            m_Content = new GUIContent(content ?? GUIContent.none);
            ApplyOptions(options);
            if (options == null) return;
            foreach (GUILayoutOption option in options)
            {
                if (option == null) continue;
                switch (option.type)
                {
                    case GUILayoutOption.Type.fixedWidth:
                        m_ForcedMinWidth = m_ForcedMaxWidth = option.value;
                        break;
                    case GUILayoutOption.Type.minWidth:
                        m_ForcedMinWidth = option.value;
                        break;
                    case GUILayoutOption.Type.maxWidth:
                        m_ForcedMaxWidth = option.value;
                        break;
                    case GUILayoutOption.Type.fixedHeight:
                        m_ForcedMinHeight = m_ForcedMaxHeight = option.value;
                        break;
                    case GUILayoutOption.Type.minHeight:
                        m_ForcedMinHeight = option.value;
                        break;
                    case GUILayoutOption.Type.maxHeight:
                        m_ForcedMaxHeight = option.value;
                        break;
                }
            }
        }

        public override void CalcWidth()
        {
            style.CalcMinMaxWidth(m_Content, out float min, out float max);
            minWidth = m_ForcedMinWidth != 0f ? m_ForcedMinWidth : min;
            maxWidth = m_ForcedMaxWidth != 0f ? m_ForcedMaxWidth : max;
            if (maxWidth < minWidth) maxWidth = minWidth;
        }

        public override void CalcHeight()
        {
            float h = m_ForcedMinHeight != 0f && m_ForcedMinHeight == m_ForcedMaxHeight
                ? m_ForcedMinHeight
                : style.CalcHeight(m_Content, rect.width);
            minHeight = m_ForcedMinHeight != 0f ? m_ForcedMinHeight : h;
            maxHeight = m_ForcedMaxHeight != 0f ? m_ForcedMaxHeight : h;
            if (maxHeight < minHeight) maxHeight = minHeight;
        }
    }

    internal class GUILayoutGroup : GUILayoutEntry
    {
        public List<GUILayoutEntry> entries = new List<GUILayoutEntry>();
        public bool isVertical = true;
        public bool resetCoords;
        public float spacing;

        protected bool m_UserSpecifiedWidth, m_UserSpecifiedHeight;
        private int m_Cursor;
        private float m_ChildMinWidth, m_ChildMaxWidth, m_ChildMinHeight, m_ChildMaxHeight;
        private int m_StretchX, m_StretchY;

        public GUILayoutGroup() : base(0f, 0f, 0f, 0f, GUIStyle.none)
        {
        }

        public void Add(GUILayoutEntry e) => entries.Add(e);

        public void ResetCursor() => m_Cursor = 0;

        // The next entry, or null when the group holds fewer entries than the Layout event gave it.
        public GUILayoutEntry GetNext() => m_Cursor < entries.Count ? entries[m_Cursor++] : null;

        /// <summary>
        /// Before the first entry or past the last, this stub quietly returns the dummy rectangle;
        /// Unity logs an error in both cases before returning it.
        /// </summary>
        public Rect GetLast() => m_Cursor > 0 && m_Cursor <= entries.Count ? entries[m_Cursor - 1].rect : GUILayoutUtility.kDummyRect;

        public override void ApplyOptions(GUILayoutOption[] options)
        {
            base.ApplyOptions(options);
            if (options == null) return;
            foreach (GUILayoutOption option in options)
            {
                if (option == null) continue;
                switch (option.type)
                {
                    case GUILayoutOption.Type.fixedWidth:
                    case GUILayoutOption.Type.minWidth:
                    case GUILayoutOption.Type.maxWidth:
                        m_UserSpecifiedWidth = true;
                        break;
                    case GUILayoutOption.Type.fixedHeight:
                    case GUILayoutOption.Type.minHeight:
                    case GUILayoutOption.Type.maxHeight:
                        m_UserSpecifiedHeight = true;
                        break;
                }
            }
        }

        internal void SetFixedSize(float width, float height)
        {
            minWidth = maxWidth = width;
            minHeight = maxHeight = height;
            m_UserSpecifiedWidth = m_UserSpecifiedHeight = true;
        }

        public override void CalcWidth() => CalcAxis(true);

        public override void CalcHeight() => CalcAxis(false);

        public override void SetHorizontal(float x, float width)
        {
            base.SetHorizontal(x, width);
            PlaceChildren(true, resetCoords ? 0f : x, width);
        }

        public override void SetVertical(float y, float height)
        {
            base.SetVertical(y, height);
            PlaceChildren(false, resetCoords ? 0f : y, height);
        }

        // Measures the children along one axis and takes the group's own minimum and maximum from them.
        protected void CalcAxis(bool horizontal)
        {
            bool along = horizontal != isVertical;
            float childMin = 0f, childMax = 0f;
            int stretch = 0;
            if (entries.Count > 0)
            {
                int lastMargin = 0;
                bool first = true;
                foreach (GUILayoutEntry e in entries)
                {
                    e.Calc(horizontal);
                    stretch += e.Stretch(horizontal);
                    if (along)
                    {
                        float gap = first ? e.MarginStart(horizontal) : Mathf.Max(lastMargin, e.MarginStart(horizontal)) + spacing;
                        childMin += gap + e.Min(horizontal);
                        childMax += gap + e.Max(horizontal);
                        lastMargin = e.MarginEnd(horizontal);
                        first = false;
                    }
                    else
                    {
                        int margins = e.MarginStart(horizontal) + e.MarginEnd(horizontal);
                        childMin = Mathf.Max(childMin, e.Min(horizontal) + margins);
                        childMax = Mathf.Max(childMax, e.Max(horizontal) + margins);
                    }
                }
                if (along)
                {
                    childMin += lastMargin;
                    childMax += lastMargin;
                }
            }
            int padding = horizontal ? style.padding.horizontal : style.padding.vertical;
            if (horizontal)
            {
                m_ChildMinWidth = childMin;
                m_ChildMaxWidth = childMax;
                m_StretchX = stretch;
                if (m_UserSpecifiedWidth) return;
                minWidth = childMin + padding;
                maxWidth = childMax + padding;
            }
            else
            {
                m_ChildMinHeight = childMin;
                m_ChildMaxHeight = childMax;
                m_StretchY = stretch;
                if (m_UserSpecifiedHeight) return;
                minHeight = childMin + padding;
                maxHeight = childMax + padding;
            }
        }

        // Gives every child its place along one axis within [start, start + size).
        protected void PlaceChildren(bool horizontal, float start, float size)
        {
            if (entries.Count == 0) return;
            RectOffset pad = style.padding;
            float padStart = horizontal ? pad.left : pad.top;
            float inner = size - (horizontal ? pad.horizontal : pad.vertical);
            bool along = horizontal != isVertical;
            if (!along)
            {
                foreach (GUILayoutEntry e in entries)
                {
                    float ms = e.MarginStart(horizontal), me = e.MarginEnd(horizontal);
                    float avail = inner - ms - me;
                    float s = e.Stretch(horizontal) != 0 ? avail : Mathf.Clamp(avail, e.Min(horizontal), e.Max(horizontal));
                    e.Set(horizontal, start + padStart + ms, Mathf.Max(s, e.Min(horizontal)));
                }
                return;
            }

            float childMin = horizontal ? m_ChildMinWidth : m_ChildMinHeight;
            float childMax = horizontal ? m_ChildMaxWidth : m_ChildMaxHeight;
            int stretch = horizontal ? m_StretchX : m_StretchY;
            // Between minimum and maximum every child grows by the same share of its range; beyond the
            // maxima the rest goes to the stretching children by their weight.
            float t = 0f, extra = 0f;
            if (inner > childMin)
            {
                if (inner < childMax && childMax > childMin) t = (inner - childMin) / (childMax - childMin);
                else
                {
                    t = 1f;
                    extra = stretch > 0 ? inner - Mathf.Max(childMax, childMin) : 0f;
                }
            }

            float pos = start + padStart;
            int lastMargin = 0;
            bool first = true;
            foreach (GUILayoutEntry e in entries)
            {
                float min = e.Min(horizontal), max = Mathf.Max(e.Max(horizontal), min);
                float s = min + (max - min) * t;
                int w = e.Stretch(horizontal);
                if (extra > 0f && w > 0) s += extra * w / stretch;
                pos += first ? e.MarginStart(horizontal) : Mathf.Max(lastMargin, e.MarginStart(horizontal)) + spacing;
                e.Set(horizontal, Mathf.Round(pos), Mathf.Round(s));
                pos += s;
                lastMargin = e.MarginEnd(horizontal);
                first = false;
            }
        }
    }

    // A scroll view laid out by GUILayout: it takes the space its parent gives and lays its content out
    // inside, as wide as the view (less the scrollbar) and as high as the content needs.
    internal sealed class GUIScrollGroup : GUILayoutGroup
    {
        public float calcMinWidth, calcMaxWidth, calcMinHeight, calcMaxHeight;
        public float clientWidth, clientHeight;
        public bool needsHorizontalScrollbar, needsVerticalScrollbar;
        public GUIStyle horizontalScrollbar, verticalScrollbar;

        private float VerticalBar => verticalScrollbar != null ? verticalScrollbar.fixedWidth + verticalScrollbar.margin.left : 0f;
        private float HorizontalBar => horizontalScrollbar != null ? horizontalScrollbar.fixedHeight + horizontalScrollbar.margin.top : 0f;

        public override void CalcWidth()
        {
            float userMin = minWidth, userMax = maxWidth;
            bool user = m_UserSpecifiedWidth;
            m_UserSpecifiedWidth = false;
            CalcAxis(true);
            m_UserSpecifiedWidth = user;
            calcMinWidth = minWidth;
            calcMaxWidth = maxWidth;
            if (user)
            {
                minWidth = userMin;
                maxWidth = userMax;
                return;
            }
            minWidth = needsVerticalScrollbar ? VerticalBar : 0f;
            maxWidth = calcMaxWidth + (needsVerticalScrollbar ? VerticalBar : 0f);
        }

        public override void SetHorizontal(float x, float width)
        {
            rect.x = x;
            rect.width = width;
            float content = width - (needsVerticalScrollbar ? VerticalBar : 0f);
            if (content < calcMinWidth) needsHorizontalScrollbar = true;
            clientWidth = Mathf.Max(content, calcMinWidth);
            PlaceChildren(true, 0f, clientWidth);
        }

        public override void CalcHeight()
        {
            float userMin = minHeight, userMax = maxHeight;
            bool user = m_UserSpecifiedHeight;
            m_UserSpecifiedHeight = false;
            CalcAxis(false);
            m_UserSpecifiedHeight = user;
            calcMinHeight = minHeight;
            calcMaxHeight = maxHeight;
            if (user)
            {
                minHeight = userMin;
                maxHeight = userMax;
                return;
            }
            minHeight = needsHorizontalScrollbar ? HorizontalBar : 0f;
            maxHeight = calcMaxHeight + (needsHorizontalScrollbar ? HorizontalBar : 0f);
        }

        public override void SetVertical(float y, float height)
        {
            rect.y = y;
            rect.height = height;
            float view = height - (needsHorizontalScrollbar ? HorizontalBar : 0f);
            if (!needsVerticalScrollbar && calcMinHeight > view)
            {
                // The content is taller than the view: the vertical bar takes its width, and the content
                // is measured again at the narrower width.
                needsVerticalScrollbar = true;
                SetHorizontal(rect.x, rect.width);
                CalcHeight();
                rect.y = y;
                rect.height = height;
            }
            clientHeight = Mathf.Max(calcMinHeight, view);
            PlaceChildren(false, 0f, clientHeight);
        }
    }
}
