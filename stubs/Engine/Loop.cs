// Stand-in for the game engine's frame loop, time, input, scenes and cursor (UnityEngine,
// UnityEngine.InputSystem, UnityEngine.SceneManagement). The host drives it through EngineHost.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Stand-in only: the host's handle on the engine.</summary>
    public static class EngineHost
    {
        internal static readonly List<(float At, Object Obj)> Pending = new List<(float, Object)>();
        static readonly List<Event> input = new List<Event>();

        /// <summary>One frame: time moves on, Start and Update run, every camera renders, then OnGUI.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledTime += dt;
            Time.time += Time.deltaTime;
            foreach (var mb in Behaviours())
            {
                if (!mb.isActiveAndEnabled || mb.destroyed) continue;
                // Start runs just before this behaviour's own first Update, so behaviours earlier
                // in the list may update first; Unity calls every pending Start before any Update
                // of that frame.
                if (!mb.started) { mb.started = true; mb.Invoke("Start"); }
                mb.Invoke("Update");
            }
            DestroyDue();
            Camera.RenderAll();
            var gui = Behaviours().Where(mb => mb.isActiveAndEnabled && mb.Has("OnGUI"))
                .Select(mb => (Action)(() => { if (!mb.destroyed) mb.Invoke("OnGUI"); })).ToList();
            var events = input.ToList();
            input.Clear();
            GUIPasses.Run(gui, events);
            DestroyDue();
            Keyboard.current.EndFrame();
        }

        /// <summary>Runs frames at 60 a second for the given time.</summary>
        public static void Run(float seconds)
        {
            for (int i = 0, n = Mathf.Max(1, Mathf.RoundToInt(seconds * 60f)); i < n; i++) Frame();
        }

        public static void Click(Vector2 point)
        {
            input.Add(new Event { type = EventType.MouseDown, mousePosition = point, button = 0 });
            input.Add(new Event { type = EventType.MouseUp, mousePosition = point, button = 0 });
        }

        /// <summary>Turns the mouse wheel over the point by the lines (positive scrolls down).</summary>
        public static void Scroll(Vector2 point, float lines) => input.Add(new Event { type = EventType.ScrollWheel, mousePosition = point, delta = new Vector2(0f, lines) });

        /// <summary>Puts the text into the focused text field in the next frame.</summary>
        public static void Type(string text) => input.Add(new Event { type = EventType.KeyDown, typed = text });

        /// <summary>Holds the key down for the next frame.</summary>
        public static void PressKey(Key key) => Keyboard.current.Press(key);

        /// <summary>Quitting destroys every object, so each component gets OnDestroy.</summary>
        public static void Quit()
        {
            foreach (var go in Object.Registry.OfType<GameObject>().Where(g => g.transform.parent == null).ToList())
                go.DestroyNow();
        }

        static List<MonoBehaviour> Behaviours() =>
            Object.Registry.OfType<MonoBehaviour>().Where(mb => mb.InScene).ToList();

        static void DestroyDue()
        {
            var due = Pending.Where(p => p.At <= Time.time).ToList();
            foreach (var p in due)
            {
                Pending.Remove(p);
                p.Obj.DestroyNow();
            }
        }
    }

    public static class Time
    {
        public static float time, unscaledTime, deltaTime;
        public static float timeScale = 1f;
    }

    public static class Random
    {
        static System.Random rng = new System.Random();
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>
        /// Never returns 1 in this stub, unlike Unity, whose value can be 1.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
        /// <summary>
        /// Never returns max, as NextDouble stays below 1; Unity's float Range can return max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        /// <summary>
        /// Starts locked and hidden here; Unity starts with the cursor unlocked and visible.
        /// </summary>
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active = new Scene { name = "Main Menu" };
        public static Scene GetActiveScene() => active;

        /// <summary>Objects not kept by DontDestroyOnLoad go with the old scene.</summary>
        public static void LoadScene(string sceneName)
        {
            // Here this only tears down the old scene at once and creates nothing; Unity also
            // loads the new scene's objects, and the load finishes in the next frame.
            foreach (var go in Object.Registry.OfType<GameObject>().Where(g => g.InScene && g.transform.parent == null && !g.persistent).ToList())
                go.DestroyNow();
            active = new Scene { name = sceneName };
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { F1 }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, Controls.KeyControl> keys = new Dictionary<Key, Controls.KeyControl>();

        public Controls.KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var k)) keys[key] = k = new Controls.KeyControl();
                return k;
            }
        }

        internal void Press(Key key) => this[key].down = true;
        internal void EndFrame() { foreach (var k in keys.Values) k.down = false; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal bool down;
        public bool wasPressedThisFrame => down;
    }
}
