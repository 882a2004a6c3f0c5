// Stand-in for the Unity Input System package: the keyboard and mouse devices, their controls, and
// InputSystem.QueueStateEvent. Nothing is pressed on the keyboard. The mouse takes the states queued for it
// (as a test harness does) at the first read of the next frame; without them it rests at (0, 0) unpressed.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        protected InputControl(string name, InputDevice device)
        {
            this.name = name;
            this.device = device;
        }

        public string name { get; }
        /// <summary>
        /// This stub gives the raw control name; the Input System gives a readable label such as
        /// "Left Button".
        /// </summary>
        public string displayName => name;
        public InputDevice device { get; }
        public string path => device != null ? "/" + device.name + "/" + name : "/" + name;

        public override string ToString() => path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected InputControl(string name, InputDevice device) : base(name, device)
        {
        }

        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl
    {
        protected InputDevice(string name) : base(name, null)
        {
        }

        /// <summary>
        /// Every device here reports id 1; the Input System gives each added device its own id.
        /// </summary>
        public int deviceId { get; } = 1;
        public bool added => true;
        public bool enabled => true;

        // Called before a control of the device answers; brings its state to this frame.
        internal virtual void Refresh()
        {
        }
    }

    public class Keyboard : InputDevice
    {
        private static Keyboard s_Current;
        private readonly KeyControl[] m_Keys;

        private Keyboard() : base("Keyboard")
        {
            Key[] all = (Key[])Enum.GetValues(typeof(Key));
            int max = 0;
            foreach (Key k in all) max = Math.Max(max, (int)k);
            m_Keys = new KeyControl[max + 1];
            foreach (Key k in all)
                m_Keys[(int)k] ??= new KeyControl(k, this);
            anyKey = new ButtonControl("anyKey", this);
        }

        /// <summary>
        /// Never null here; in the Input System, Keyboard.current is null while no keyboard is
        /// present.
        /// </summary>
        public static Keyboard current => s_Current ??= new Keyboard();

        public KeyControl this[Key key] => (int)key >= 0 && (int)key < m_Keys.Length ? m_Keys[(int)key] : m_Keys[0];

        public ButtonControl anyKey { get; }
        public ButtonControl shiftKey => this[Key.LeftShift];
        public ButtonControl ctrlKey => this[Key.LeftCtrl];
        public ButtonControl altKey => this[Key.LeftAlt];
        public ButtonControl imeSelected => this[Key.IMESelected];

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl quoteKey => this[Key.Quote];
        public KeyControl semicolonKey => this[Key.Semicolon];
        public KeyControl commaKey => this[Key.Comma];
        public KeyControl periodKey => this[Key.Period];
        public KeyControl slashKey => this[Key.Slash];
        public KeyControl backslashKey => this[Key.Backslash];
        public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl rightMetaKey => this[Key.RightMeta];
        public KeyControl contextMenuKey => this[Key.ContextMenu];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl homeKey => this[Key.Home];
        public KeyControl endKey => this[Key.End];
        public KeyControl insertKey => this[Key.Insert];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl capsLockKey => this[Key.CapsLock];
        public KeyControl numLockKey => this[Key.NumLock];
        public KeyControl printScreenKey => this[Key.PrintScreen];
        public KeyControl scrollLockKey => this[Key.ScrollLock];
        public KeyControl pauseKey => this[Key.Pause];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl numpadDivideKey => this[Key.NumpadDivide];
        public KeyControl numpadMultiplyKey => this[Key.NumpadMultiply];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];
        public KeyControl numpadPeriodKey => this[Key.NumpadPeriod];
        public KeyControl numpadEqualsKey => this[Key.NumpadEquals];
        public KeyControl numpad0Key => this[Key.Numpad0];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpad4Key => this[Key.Numpad4];
        public KeyControl numpad5Key => this[Key.Numpad5];
        public KeyControl numpad6Key => this[Key.Numpad6];
        public KeyControl numpad7Key => this[Key.Numpad7];
        public KeyControl numpad8Key => this[Key.Numpad8];
        public KeyControl numpad9Key => this[Key.Numpad9];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];
        public KeyControl oem1Key => this[Key.OEM1];
        public KeyControl oem2Key => this[Key.OEM2];
        public KeyControl oem3Key => this[Key.OEM3];
        public KeyControl oem4Key => this[Key.OEM4];
        public KeyControl oem5Key => this[Key.OEM5];
    }

    public class Mouse : InputDevice
    {
        private static Mouse s_Current;
        private readonly List<MouseState> m_Queue = new List<MouseState>();
        private MouseState m_State, m_Previous;
        private int m_Frame = -1;

        private Mouse() : base("Mouse")
        {
            position = new Vector2Control("position", this, () => m_State.position);
            delta = new Vector2Control("delta", this, () => m_State.delta);
            scroll = new Vector2Control("scroll", this, () => m_State.scroll);
            leftButton = new ButtonControl("leftButton", this, MouseButton.Left);
            rightButton = new ButtonControl("rightButton", this, MouseButton.Right);
            middleButton = new ButtonControl("middleButton", this, MouseButton.Middle);
            forwardButton = new ButtonControl("forwardButton", this, MouseButton.Forward);
            backButton = new ButtonControl("backButton", this, MouseButton.Back);
        }

        /// <summary>
        /// Never null here, unlike the Input System, where Mouse.current is null while no mouse is
        /// present.
        /// </summary>
        public static Mouse current => s_Current ??= new Mouse();

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }

        internal void Queue(MouseState state) => m_Queue.Add(state);

        internal bool IsDown(MouseButton button, bool previous)
        {
            Refresh();
            return ((previous ? m_Previous : m_State).buttons & (1 << (int)button)) != 0;
        }

        // A new frame takes the states queued since the last one; delta and scroll last for one frame.
        internal override void Refresh()
        {
            int frame = Time.frameCount;
            if (frame == m_Frame) return;
            m_Frame = frame;
            m_Previous = m_State;
            m_State.delta = Vector2.zero;
            m_State.scroll = Vector2.zero;
            foreach (MouseState s in m_Queue)
            {
                Vector2 delta = m_State.delta + s.delta, scroll = m_State.scroll + s.scroll;
                m_State = s;
                m_State.delta = delta;
                m_State.scroll = scroll;
            }
            m_Queue.Clear();
        }
    }

    public static class InputSystem
    {
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            // Only a MouseState for the mouse is kept, and the time is ignored; the Input System
            // also applies states queued for other devices, such as the keyboard.
            if (device is Mouse mouse && state is MouseState mouseState) mouse.Queue(mouseState);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        private readonly Mouse m_Mouse;
        private readonly MouseButton m_Button;

        internal ButtonControl(string name, InputDevice device) : base(name, device)
        {
        }

        internal ButtonControl(string name, Mouse mouse, MouseButton button) : base(name, mouse)
        {
            m_Mouse = mouse;
            m_Button = button;
        }

        public bool isPressed => m_Mouse != null && m_Mouse.IsDown(m_Button, false);
        public bool wasPressedThisFrame => m_Mouse != null && m_Mouse.IsDown(m_Button, false) && !m_Mouse.IsDown(m_Button, true);
        public bool wasReleasedThisFrame => m_Mouse != null && !m_Mouse.IsDown(m_Button, false) && m_Mouse.IsDown(m_Button, true);

        public override float ReadValue() => isPressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key, Keyboard keyboard) : base(KeyControlName(key), keyboard)
        {
            keyCode = key;
        }

        public Key keyCode { get; }

        private static string KeyControlName(Key key)
        {
            string s = key.ToString();
            return s.Length > 0 ? char.ToLowerInvariant(s[0]) + s.Substring(1) : s;
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        private readonly Func<Vector2> m_Read;

        internal Vector2Control(string name, InputDevice device, Func<Vector2> read) : base(name, device)
        {
            m_Read = read;
        }

        public override Vector2 ReadValue()
        {
            device?.Refresh();
            return m_Read();
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo
    {
    }

    public enum MouseButton
    {
        Left,
        Right,
        Middle,
        Forward,
        Back,
    }

    public struct MouseState : IInputStateTypeInfo
    {
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            int bit = 1 << (int)button;
            buttons = (ushort)(state ? buttons | bit : buttons & ~bit);
            return this;
        }
    }
}
