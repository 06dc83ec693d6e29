// Stand-in for Unity's Input System package (UnityEngine.InputSystem with .Controls and .LowLevel):
// devices whose controls hold values, input events carrying control values to a device, the event
// queue that Engine.Frame runs once a frame, and button-style InputActions bound by control path.
// A keyboard and a mouse exist from the start. Each update first turns the host's physical changes
// (Engine's held keys, pointer and wheel) into events, then runs the queued events in order; every
// event goes to the onEvent listeners, which may change it, and then sets its controls on the device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>Keyboard keys. The names are the KeyCode names, except LeftCtrl/RightCtrl, Enter,
    /// Digit0..9, the Numpad keys and the few keys below that KeyCode spells differently.</summary>
    public enum Key
    {
        None = 0,
        Space = 1, Enter = 2, Tab = 3, BackQuote = 4, Quote = 5, Semicolon = 6, Comma = 7, Period = 8, Slash = 9,
        Backslash = 10, LeftBracket = 11, RightBracket = 12, Minus = 13, Equals = 14,
        A = 15, B = 16, C = 17, D = 18, E = 19, F = 20, G = 21, H = 22, I = 23, J = 24, K = 25, L = 26, M = 27,
        N = 28, O = 29, P = 30, Q = 31, R = 32, S = 33, T = 34, U = 35, V = 36, W = 37, X = 38, Y = 39, Z = 40,
        Digit1 = 41, Digit2 = 42, Digit3 = 43, Digit4 = 44, Digit5 = 45, Digit6 = 46, Digit7 = 47, Digit8 = 48, Digit9 = 49, Digit0 = 50,
        LeftShift = 51, RightShift = 52, LeftAlt = 53, RightAlt = 54, AltGr = RightAlt, LeftCtrl = 55, RightCtrl = 56,
        LeftMeta = 57, RightMeta = 58,
        LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta,
        LeftCommand = LeftMeta, RightCommand = RightMeta,
        ContextMenu = 59, Escape = 60, LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64, Backspace = 65,
        PageDown = 66, PageUp = 67, Home = 68, End = 69, Insert = 70, Delete = 71, CapsLock = 72, NumLock = 73,
        PrintScreen = 74, ScrollLock = 75, Pause = 76,
        NumpadEnter = 77, NumpadDivide = 78, NumpadMultiply = 79, NumpadPlus = 80, NumpadMinus = 81, NumpadPeriod = 82,
        NumpadEquals = 83, Numpad0 = 84, Numpad1 = 85, Numpad2 = 86, Numpad3 = 87, Numpad4 = 88, Numpad5 = 89,
        Numpad6 = 90, Numpad7 = 91, Numpad8 = 92, Numpad9 = 93,
        F1 = 94, F2 = 95, F3 = 96, F4 = 97, F5 = 98, F6 = 99, F7 = 100, F8 = 101, F9 = 102, F10 = 103, F11 = 104, F12 = 105,
    }

    public class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => device == this ? "/" + name : device.path + "/" + name;

        /// <summary>Controls that hold a value (not devices) copy it into and out of events.</summary>
        internal virtual bool holdsValue => false;
        internal virtual object ReadBoxed() => throw new InvalidOperationException(path + " holds no value.");
        internal virtual void WriteBoxed(object value) => throw new InvalidOperationException(path + " holds no value.");
        /// <summary>Called at the start of every update, before any event.</summary>
        internal virtual void BeginUpdate() { }

        public override string ToString() => GetType().Name + ":" + path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue value;

        public TValue ReadValue() => value;

        internal override bool holdsValue => true;
        internal override object ReadBoxed() => value;
        internal override void WriteBoxed(object v) => value = (TValue)v;
    }

    public abstract class InputDevice : InputControl
    {
        readonly List<InputControl> controls = new List<InputControl>();

        protected InputDevice() { device = this; }

        public IReadOnlyList<InputControl> allControls => controls;
        /// <summary>True while the device is in InputSystem.devices.</summary>
        public bool added { get; internal set; }

        protected TControl AddControl<TControl>(string name, string displayName = null) where TControl : InputControl, new()
        {
            var c = new TControl { name = name, displayName = displayName ?? name, device = this };
            controls.Add(c);
            return c;
        }

        public virtual void MakeCurrent() { }
        protected virtual void OnRemoved() { }
        internal void Removed() => OnRemoved();

        internal virtual void BeginDeviceUpdate()
        {
            foreach (InputControl c in controls) c.BeginUpdate();
        }

        /// <summary>A control by name ignoring case, or "#(c)" for the control that shows the character c.</summary>
        internal InputControl FindControl(string control)
        {
            if (control.StartsWith("#(") && control.EndsWith(")") && control.Length > 3)
            {
                string shown = control.Substring(2, control.Length - 3);
                return controls.FirstOrDefault(c => string.Equals(c.displayName, shown, StringComparison.OrdinalIgnoreCase));
            }
            return controls.FirstOrDefault(c => string.Equals(c.name, control, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Whether a binding's "&lt;Layout&gt;" names this device's type or a base of it.</summary>
        internal bool IsLayout(string layout)
        {
            for (Type t = GetType(); t != null && t != typeof(InputDevice); t = t.BaseType)
                if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    public class Keyboard : InputDevice
    {
        static Keyboard currentValue;

        /// <summary>The keyboard added last; null once every keyboard is removed.</summary>
        public static Keyboard current
        {
            get { InputSystem.EnsureDevices(); return currentValue; }
        }

        // One control per Key value; an alias (LeftWindows = LeftMeta) shares its key's control,
        // which is named after the first name declared for the value.
        static readonly (Key key, string name)[] KeyNames = typeof(Key).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => ((Key)f.GetValue(null), f.Name)).Where(p => p.Item1 != Key.None)
            .GroupBy(p => p.Item1).Select(g => g.First()).ToArray();

        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public Keyboard()
        {
            foreach ((Key key, string keyName) in KeyNames)
            {
                // Binding paths name keys in lower camel case ("leftCtrl") and digits by the digit ("1").
                string control = keyName.StartsWith("Digit") ? keyName.Substring(5) : char.ToLowerInvariant(keyName[0]) + keyName.Substring(1);
                KeyControl c = AddControl<KeyControl>(control, Shown(key, keyName));
                c.keyCode = key;
                keys[key] = c;
            }
        }

        /// <summary>What a US layout prints on the key: the letter, digit or sign, else the key's name.</summary>
        static string Shown(Key key, string keyName)
        {
            if (key >= Key.A && key <= Key.Z) return keyName;
            if (key >= Key.Digit1 && key <= Key.Digit0) return keyName.Substring(5);
            switch (key)
            {
                case Key.BackQuote: return "`";
                case Key.Quote: return "'";
                case Key.Semicolon: return ";";
                case Key.Comma: return ",";
                case Key.Period: return ".";
                case Key.Slash: return "/";
                case Key.Backslash: return "\\";
                case Key.LeftBracket: return "[";
                case Key.RightBracket: return "]";
                case Key.Minus: return "-";
                case Key.Equals: return "=";
                default: return keyName;
            }
        }

        public KeyControl this[Key key] =>
            keys.TryGetValue(key, out KeyControl c) ? c : throw new ArgumentOutOfRangeException(nameof(key), key, "Not a keyboard key.");

        public IReadOnlyList<KeyControl> allKeys => keys.Values.ToList();

        public override void MakeCurrent() => currentValue = this;

        protected override void OnRemoved()
        {
            if (currentValue == this) currentValue = InputSystem.devices.OfType<Keyboard>().LastOrDefault();
        }
    }

    public class Mouse : InputDevice
    {
        static Mouse currentValue;

        /// <summary>The mouse added last; null once every mouse is removed.</summary>
        public static Mouse current
        {
            get { InputSystem.EnsureDevices(); return currentValue; }
        }

        /// <summary>Measured from the bottom left of the screen, as Input.mousePosition is.</summary>
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        /// <summary>The wheel this update; y is positive away from the user.</summary>
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl backButton { get; }
        public ButtonControl forwardButton { get; }

        public Mouse()
        {
            position = AddControl<Vector2Control>("position", "Position");
            delta = AddControl<Vector2Control>("delta", "Delta");
            scroll = AddControl<Vector2Control>("scroll", "Scroll");
            leftButton = AddControl<ButtonControl>("leftButton", "Left Button");
            rightButton = AddControl<ButtonControl>("rightButton", "Right Button");
            middleButton = AddControl<ButtonControl>("middleButton", "Middle Button");
            backButton = AddControl<ButtonControl>("backButton", "Back");
            forwardButton = AddControl<ButtonControl>("forwardButton", "Forward");
        }

        /// <summary>Motion and wheel are amounts per update, so they start every update at zero.</summary>
        internal override void BeginDeviceUpdate()
        {
            base.BeginDeviceUpdate();
            delta.value = Vector2.zero;
            scroll.value = Vector2.zero;
        }

        public override void MakeCurrent() => currentValue = this;

        protected override void OnRemoved()
        {
            if (currentValue == this) currentValue = InputSystem.devices.OfType<Mouse>().LastOrDefault();
        }
    }

    public static class InputControlExtensions
    {
        /// <summary>Sets the control's value inside an event of its device; the event must carry the control.</summary>
        public static void WriteValueIntoEvent<TValue>(this InputControl<TValue> control, TValue value, InputEventPtr eventPtr) where TValue : struct
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            InputEvent e = eventPtr.Checked();
            if (control.device != e.device || !e.values.ContainsKey(control))
                throw new ArgumentException("Control " + control.path + " is not part of the event's state.", nameof(control));
            e.values[control] = value;
        }
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> deviceList = new List<InputDevice>();
        static readonly List<InputEvent> queue = new List<InputEvent>();
        // The host's physical state as of the last update, so only changes become events.
        static readonly HashSet<Key> physicalKeys = new HashSet<Key>();
        static readonly HashSet<KeyCode> physicalButtons = new HashSet<KeyCode>();
        static Vector2 physicalPosition = new Vector2(float.NaN, float.NaN);
        static readonly Dictionary<KeyCode, Key> keyOfCode = new Dictionary<KeyCode, Key>();

        static InputSystem()
        {
            foreach (KeyCode code in Enum.GetValues(typeof(KeyCode)))
                if (code != KeyCode.None && code < KeyCode.Mouse0 && Enum.TryParse(KeyName(code), out Key key)) keyOfCode[code] = key;
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        /// <summary>The Key a physical KeyCode press reaches: the same name, with the Input System's spellings.</summary>
        static string KeyName(KeyCode code)
        {
            string name = code.ToString();
            switch (name)
            {
                case "LeftControl": return "LeftCtrl";
                case "RightControl": return "RightCtrl";
                case "Return": return "Enter";
                case "Numlock": return "NumLock";
                case "Print": return "PrintScreen";
                case "Menu": return "ContextMenu";
            }
            if (name.StartsWith("Alpha")) return "Digit" + name.Substring(5);
            if (name.StartsWith("Keypad")) return "Numpad" + name.Substring(6);
            return name;
        }

        /// <summary>Runs the static constructor, so the devices exist before Keyboard.current is read.</summary>
        internal static void EnsureDevices() { }

        /// <summary>Called with every event before its device gets it; a listener may change the event.</summary>
        public static event Action<InputEventPtr, InputDevice> onEvent;

        public static IReadOnlyList<InputDevice> devices => deviceList;

        /// <summary>Adds a device and makes it current; the host's physical input goes to the current keyboard and mouse.</summary>
        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var d = new TDevice();
            string baseName = name ?? typeof(TDevice).Name, unique = baseName;
            for (int i = 1; deviceList.Any(x => x.name == unique); i++) unique = baseName + i;
            d.name = unique;
            d.displayName = unique;
            d.added = true;
            deviceList.Add(d);
            d.MakeCurrent();
            return d;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !deviceList.Remove(device)) return;
            device.added = false;
            device.Removed();
        }

        /// <summary>Copies the event; it reaches its device at the next update.</summary>
        public static void QueueEvent(InputEventPtr eventPtr) => queue.Add(eventPtr.Checked().Copy());

        internal static void RunUpdate()
        {
            EnsureDevices();
            foreach (InputDevice d in deviceList) d.BeginDeviceUpdate();

            var events = new List<InputEvent>();
            PhysicalKeyboard(events);
            PhysicalMouse(events);
            events.AddRange(queue);
            queue.Clear();

            foreach (InputEvent e in events)
            {
                if (!e.device.added) continue;
                Action<InputEventPtr, InputDevice> listeners = onEvent;
                if (listeners != null)
                    foreach (Action<InputEventPtr, InputDevice> listener in listeners.GetInvocationList())
                    {
                        try { listener(new InputEventPtr(e), e.device); }
                        catch (Exception ex) { Debug.LogException(ex); }
                    }
                foreach (KeyValuePair<InputControl, object> kv in e.values) kv.Key.WriteBoxed(kv.Value);
                // The event's memory is reused once processed, so a kept pointer no longer works.
                e.valid = false;
            }
        }

        /// <summary>When the host pressed or released a key since the last update, a state event with the whole
        /// keyboard as the host holds it, as a keyboard's backend sends it: every key not held is up.</summary>
        static void PhysicalKeyboard(List<InputEvent> events)
        {
            var now = new HashSet<Key>();
            foreach (KeyCode code in Engine.heldBefore)
                if (keyOfCode.TryGetValue(code, out Key key)) now.Add(key);
            Keyboard kb = Keyboard.current;
            if (kb != null && !now.SetEquals(physicalKeys))
            {
                var e = new InputEvent(typeof(StateEvent), kb);
                foreach (KeyControl c in kb.allKeys) e.values[c] = now.Contains(c.keyCode) ? 1f : 0f;
                events.Add(e);
            }
            physicalKeys.Clear();
            physicalKeys.UnionWith(now);
        }

        /// <summary>A state event with the mouse's state and the host's motion, wheel and changed buttons.</summary>
        static void PhysicalMouse(List<InputEvent> events)
        {
            Mouse mouse = Mouse.current;
            var buttons = new HashSet<KeyCode>(Engine.heldBefore.Where(k => k >= KeyCode.Mouse0 && k <= KeyCode.Mouse4));
            Vector2 pos = Engine.mousePosition;
            bool moved = !(pos.x == physicalPosition.x && pos.y == physicalPosition.y);
            if (mouse != null && (moved || Engine.mouseDelta != Vector2.zero || Engine.scroll != 0 || !buttons.SetEquals(physicalButtons)))
            {
                InputEvent e = InputEvent.StateOf(mouse);
                if (moved) e.values[mouse.position] = pos;
                e.values[mouse.delta] = Engine.mouseDelta;
                e.values[mouse.scroll] = new Vector2(0, Engine.scroll);
                ButtonControl[] controls = { mouse.leftButton, mouse.rightButton, mouse.middleButton, mouse.backButton, mouse.forwardButton };
                for (int i = 0; i < controls.Length; i++)
                {
                    KeyCode code = KeyCode.Mouse0 + i;
                    if (buttons.Contains(code) != physicalButtons.Contains(code)) e.values[controls[i]] = buttons.Contains(code) ? 1f : 0f;
                }
                events.Add(e);
            }
            physicalPosition = pos;
            physicalButtons.Clear();
            physicalButtons.UnionWith(buttons);
        }

        /// <summary>The button controls a binding path such as "&lt;Keyboard&gt;/space" or "&lt;Keyboard&gt;/#(a)" names.</summary>
        internal static IEnumerable<ButtonControl> Resolve(string bindingPath)
        {
            if (string.IsNullOrEmpty(bindingPath) || !bindingPath.StartsWith("<")) yield break;
            int close = bindingPath.IndexOf(">/", StringComparison.Ordinal);
            if (close < 0) yield break;
            string layout = bindingPath.Substring(1, close - 1), control = bindingPath.Substring(close + 2);
            foreach (InputDevice d in deviceList)
                if (d.IsLayout(layout) && d.FindControl(control) is ButtonControl b) yield return b;
        }
    }

    public struct InputBinding
    {
        public InputBinding(string path, string action = null)
        {
            this.path = path;
            this.action = action;
            overridePath = null;
            name = null;
        }

        public string name { get; set; }
        /// <summary>The default path, e.g. "&lt;Keyboard&gt;/space".</summary>
        public string path { get; set; }
        /// <summary>A rebinding, or null.</summary>
        public string overridePath { get; set; }
        public string action { get; set; }
        public string effectivePath => overridePath ?? path;

        public override string ToString() => (action != null ? action + ":" : "") + effectivePath;
    }

    /// <summary>A button action: pressed while any bound button control is pressed.</summary>
    public class InputAction
    {
        readonly List<InputBinding> bindingList = new List<InputBinding>();

        public InputAction(string name = null, params string[] bindings)
        {
            this.name = name;
            foreach (string path in bindings) AddBindingPath(path);
        }

        public string name { get; }
        public IReadOnlyList<InputBinding> bindings => bindingList;

        internal void AddBindingPath(string path) => bindingList.Add(new InputBinding(path, name));

        internal void SetOverride(int bindingIndex, string path)
        {
            InputBinding b = bindingList[bindingIndex];
            b.overridePath = path;
            bindingList[bindingIndex] = b;
        }

        // The device state is read directly, not through ButtonControl's getters, which may be patched.
        IEnumerable<ButtonControl> Controls() => bindingList.SelectMany(b => InputSystem.Resolve(b.effectivePath));
        bool PressedNow() => Controls().Any(c => c.pressedNow);
        bool PressedBefore() => Controls().Any(c => c.pressedBefore);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsPressed() => PressedNow();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool WasPressedThisFrame() => PressedNow() && !PressedBefore();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool WasReleasedThisFrame() => !PressedNow() && PressedBefore();

        /// <summary>A button action performs when it is pressed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool WasPerformedThisFrame() => PressedNow() && !PressedBefore();

        /// <summary>A button action completes when it is released after performing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool WasCompletedThisFrame() => !PressedNow() && PressedBefore();

        /// <summary>Performed this frame; computed here rather than through the patched WasPerformedThisFrame.</summary>
        public bool triggered
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => PressedNow() && !PressedBefore();
        }

        public override string ToString() => (name ?? "<Unnamed>") + "[" + string.Join(",", bindingList.Select(b => b.effectivePath)) + "]";
    }

    public static class InputActionSetupExtensions
    {
        public static void AddBinding(this InputAction action, string path) => action.AddBindingPath(path);
    }

    public static class InputActionRebindingExtensions
    {
        /// <summary>Rebinds one binding; its path stays, effectivePath becomes the new path.</summary>
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path) => action.SetOverride(bindingIndex, path);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float> { }

    public class ButtonControl : AxisControl
    {
        /// <summary>The value at which the button counts as pressed.</summary>
        public float pressPoint { get; set; } = 0.5f;

        float previous;

        internal override void BeginUpdate() => previous = value;
        internal bool pressedNow => value >= pressPoint;
        internal bool pressedBefore => previous >= pressPoint;

        public bool isPressed
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => pressedNow;
        }

        /// <summary>Pressed now and not at the previous update.</summary>
        public bool wasPressedThisFrame
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => pressedNow && !pressedBefore;
        }

        public bool wasReleasedThisFrame
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => !pressedNow && pressedBefore;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl<Vector2> { }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>One event: the device and the values it carries for some (delta) or all (state) of its controls.</summary>
    internal sealed class InputEvent
    {
        public readonly Type kind;
        public readonly InputDevice device;
        public readonly Dictionary<InputControl, object> values = new Dictionary<InputControl, object>();
        public bool valid = true;

        public InputEvent(Type kind, InputDevice device) { this.kind = kind; this.device = device; }

        /// <summary>A state event holding a copy of every value of the device now.</summary>
        public static InputEvent StateOf(InputDevice device)
        {
            var e = new InputEvent(typeof(StateEvent), device);
            foreach (InputControl c in device.allControls) if (c.holdsValue) e.values[c] = c.ReadBoxed();
            return e;
        }

        public InputEvent Copy()
        {
            var e = new InputEvent(kind, device);
            foreach (KeyValuePair<InputControl, object> kv in values) e.values[kv.Key] = kv.Value;
            return e;
        }

        /// <summary>The buffer handed out for the event; disposing it ends the event.</summary>
        public NativeArray<byte> Buffer(Allocator allocator) =>
            new NativeArray<byte>(new byte[values.Count * 4], allocator, () => valid = false);
    }

    public struct InputEventPtr
    {
        internal readonly InputEvent evt;

        internal InputEventPtr(InputEvent evt) { this.evt = evt; }

        public bool valid => evt != null && evt.valid;

        public bool IsA<TOtherEvent>() where TOtherEvent : struct => evt != null && evt.kind == typeof(TOtherEvent);

        internal InputEvent Checked() =>
            valid ? evt : throw new InvalidOperationException("The event is not valid: its buffer was disposed or it was already processed.");
    }

    public struct StateEvent
    {
        /// <summary>A new event holding a copy of the device's whole current state.</summary>
        public static NativeArray<byte> From(InputDevice device, out InputEventPtr eventPtr, Allocator allocator = Allocator.Temp)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            InputEvent e = InputEvent.StateOf(device);
            eventPtr = new InputEventPtr(e);
            return e.Buffer(allocator);
        }
    }

    public struct DeltaStateEvent
    {
        /// <summary>A new event holding a copy of one control's current value.</summary>
        public static NativeArray<byte> From(InputControl control, out InputEventPtr eventPtr, Allocator allocator = Allocator.Temp)
        {
            if (control == null || !control.holdsValue) throw new ArgumentException("A control with a value is needed.", nameof(control));
            var e = new InputEvent(typeof(DeltaStateEvent), control.device);
            e.values[control] = control.ReadBoxed();
            eventPtr = new InputEventPtr(e);
            return e.Buffer(allocator);
        }
    }
}
