// Stand-in for Unity's player loop and its legacy input, Time, Screen and Cursor. The host (the
// example program or a test) sets the input state between frames through Engine, then calls
// Engine.Frame, which advances Time, turns the held keys into this frame's down/up sets, runs the
// Input System update, then Start/Update, LateUpdate and OnGUI of every active script in
// DefaultExecutionOrder order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>The host's side of the engine: input state and the frame loop.</summary>
    public static class Engine
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> heldBefore = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        /// <summary>Keys pressed since the last frame, in order, with the characters they typed.</summary>
        internal static readonly List<(KeyCode key, char character)> pressedOrder = new List<(KeyCode, char)>();
        static readonly List<(KeyCode key, char character)> pendingPresses = new List<(KeyCode, char)>();
        internal static readonly List<(KeyCode key, char character)> framePresses = new List<(KeyCode, char)>();
        static string pendingText = "";
        internal static string frameText = "";
        internal static Vector2 mousePosition = new Vector2(960, 540);
        static Vector2 pendingMouseDelta;
        internal static Vector2 mouseDelta;
        static float pendingScroll;
        internal static float scroll;

        /// <summary>Holds a key down from the next frame on; mouse buttons are Mouse0..Mouse6.</summary>
        public static void Press(KeyCode key, char character = '\0')
        {
            if (held.Add(key)) pendingPresses.Add((key, character));
        }

        public static void Release(KeyCode key) => held.Remove(key);

        public static bool IsHeld(KeyCode key) => held.Contains(key);

        /// <summary>Typed text for the next frame's Input.inputString (and KeyDown events' characters).</summary>
        public static void Type(string text) => pendingText += text;

        /// <summary>Moves the pointer to a screen position measured from the bottom left, as Input.mousePosition is.</summary>
        public static void MoveMouseTo(Vector2 position)
        {
            pendingMouseDelta += position - mousePosition;
            mousePosition = position;
        }

        public static void MoveMouseBy(Vector2 delta) => MoveMouseTo(mousePosition + delta);
        public static Vector2 MousePosition => mousePosition;

        /// <summary>Mouse wheel for the next frame: positive is away from the user, as Input.mouseScrollDelta.y.</summary>
        public static void Scroll(float amount) => pendingScroll += amount;

        /// <summary>Runs one frame of deltaTime seconds (1/60 s by default).</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            down.Clear(); up.Clear();
            foreach (KeyCode k in held) if (!heldBefore.Contains(k)) down.Add(k);
            foreach (KeyCode k in heldBefore) if (!held.Contains(k)) up.Add(k);
            heldBefore.Clear();
            heldBefore.UnionWith(held);
            framePresses.Clear();
            framePresses.AddRange(pendingPresses);
            pendingPresses.Clear();
            frameText = pendingText; pendingText = "";
            mouseDelta = pendingMouseDelta; pendingMouseDelta = Vector2.zero;
            scroll = pendingScroll; pendingScroll = 0;

            InputSystem.InputSystem.RunUpdate();

            List<MonoBehaviour> scripts = Scripts();
            foreach (MonoBehaviour mb in scripts) if (Runs(mb)) mb.RunStart();
            foreach (MonoBehaviour mb in scripts) if (Runs(mb)) mb.Send("Update");
            foreach (MonoBehaviour mb in scripts) if (Runs(mb)) mb.Send("LateUpdate");
            GUIUtility.RunOnGUI(scripts.Where(mb => MonoBehaviour.Message(mb.GetType(), "OnGUI") != null).ToList(), Runs);
        }

        static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.awoken && mb.isActiveAndEnabled;

        /// <summary>The live scripts in DefaultExecutionOrder order, then creation order.</summary>
        static List<MonoBehaviour> Scripts() =>
            Object.Live.OfType<MonoBehaviour>().Select((mb, i) => (mb, i))
                .OrderBy(p => p.mb.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ThenBy(p => p.i)
                .Select(p => p.mb).ToList();
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            unscaledTime += dt;
            time += dt * timeScale;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    /// <summary>The legacy input API, reading the state Engine.Frame computed for this frame.</summary>
    public static class Input
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKey(KeyCode key) => Engine.heldBefore.Contains(key);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKeyDown(KeyCode key) => Engine.down.Contains(key);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKeyUp(KeyCode key) => Engine.up.Contains(key);

        // Calls of their own, as in Unity: the plugin's patches of the key reads must not reach them.
        public static bool GetMouseButton(int button) => Engine.heldBefore.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Engine.down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => Engine.up.Contains(KeyCode.Mouse0 + button);

        public static bool anyKey => Engine.heldBefore.Count > 0;
        public static bool anyKeyDown => Engine.down.Count > 0;
        public static Vector3 mousePosition => Engine.mousePosition;
        public static string inputString => Engine.frameText;

        public static Vector2 mouseScrollDelta
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => new Vector2(0, Engine.scroll);
        }

        /// <summary>"Mouse X", "Mouse Y" and "Mouse ScrollWheel"; any other axis reads 0.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetAxis(string axisName) => Axis(axisName);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetAxisRaw(string axisName) => Axis(axisName);

        static float Axis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return Engine.mouseDelta.x * 0.1f;
                case "Mouse Y": return Engine.mouseDelta.y * 0.1f;
                case "Mouse ScrollWheel": return Engine.scroll * 0.1f;
                default: return 0f;
            }
        }
    }
}
