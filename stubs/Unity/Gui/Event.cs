// Stand-in for the Unity engine: the IMGUI event. Only Layout and Repaint events occur; nothing is pressed,
// and the mouse rests where Input says, given in the coordinates of the current GUI group and matrix.
namespace UnityEngine
{
    public sealed class Event
    {
        private static Event s_Current = new Event { type = EventType.Repaint };

        private EventType m_Type = EventType.Layout;
        private EventType m_RawType = EventType.Layout;
        private Vector2 m_ScreenMousePosition;

        public Event()
        {
            m_ScreenMousePosition = Input.GuiMousePosition;
        }

        public static Event current
        {
            get => s_Current;
            set => s_Current = value ?? new Event { type = EventType.Repaint };
        }

        public EventType type
        {
            get => m_Type;
            set
            {
                m_Type = value;
                if (value != EventType.Used && value != EventType.Ignore) m_RawType = value;
            }
        }

        public EventType rawType => m_RawType;

        public Vector2 mousePosition
        {
            get => GUIUtility.ScreenToGUIPoint(m_ScreenMousePosition);
            set => m_ScreenMousePosition = GUIUtility.GUIToScreenPoint(value);
        }

        internal void SetScreenMousePosition(Vector2 position) => m_ScreenMousePosition = position;

        public Vector2 delta { get; set; }
        public int button { get; set; }
        public EventModifiers modifiers { get; set; }
        public float pressure { get; set; }
        public int clickCount { get; set; }
        public char character { get; set; }
        public KeyCode keyCode { get; set; }
        public string commandName { get; set; } = "";
        public int displayIndex { get; set; }

        public bool shift
        {
            get => (modifiers & EventModifiers.Shift) != 0;
            set => SetModifier(EventModifiers.Shift, value);
        }

        public bool control
        {
            get => (modifiers & EventModifiers.Control) != 0;
            set => SetModifier(EventModifiers.Control, value);
        }

        public bool alt
        {
            get => (modifiers & EventModifiers.Alt) != 0;
            set => SetModifier(EventModifiers.Alt, value);
        }

        public bool command
        {
            get => (modifiers & EventModifiers.Command) != 0;
            set => SetModifier(EventModifiers.Command, value);
        }

        public bool capsLock
        {
            get => (modifiers & EventModifiers.CapsLock) != 0;
            set => SetModifier(EventModifiers.CapsLock, value);
        }

        public bool numeric
        {
            get => (modifiers & EventModifiers.Numeric) != 0;
            set => SetModifier(EventModifiers.Numeric, value);
        }

        public bool functionKey => (modifiers & EventModifiers.FunctionKey) != 0;

        public bool isMouse => m_Type is EventType.MouseDown or EventType.MouseUp or EventType.MouseMove
            or EventType.MouseDrag or EventType.ContextClick or EventType.MouseEnterWindow or EventType.MouseLeaveWindow;

        public bool isKey => m_Type is EventType.KeyDown or EventType.KeyUp;

        public bool isScrollWheel => m_Type == EventType.ScrollWheel;

        public EventType GetTypeForControl(int controlID)
        {
            // Without a hot control every control sees the event as it is.
            return m_Type;
        }

        public void Use()
        {
            // Layout and Repaint events are never consumed.
            if (m_Type == EventType.Repaint || m_Type == EventType.Layout) return;
            m_Type = EventType.Used;
        }

        private void SetModifier(EventModifiers flag, bool on)
        {
            modifiers = on ? modifiers | flag : modifiers & ~flag;
        }

        public override string ToString() => "Event:" + m_Type;
    }
}
