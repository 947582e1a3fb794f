// Stand-in for the Unity engine (UnityEngine): the player loop. Stand.Frames runs frames (time,
// Start/Update/coroutines/LateUpdate/OnGUI passes), queues key presses, clicks and typing, and
// keeps what the last Repaint drew and which sounds played. It also keeps the live objects.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stand
{
    // One text drawn during the last Repaint, with its rect in screen pixels (clipped to what shows).
    public sealed class Drawn
    {
        public string Text;
        public Rect Screen;
        public Color Color;
    }

    public static class Frames
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pending = new List<Object>();
        static readonly List<(Object obj, float at)> timed = new List<(Object, float)>();
        static readonly List<Event> queued = new List<Event>();
        static readonly HashSet<KeyCode> pressNext = new HashSet<KeyCode>(), holding = new HashSet<KeyCode>();
        static Vector2 mouse;   // GUI convention, top left origin
        static List<Drawn> texts = new List<Drawn>();

        public static IReadOnlyList<Drawn> Texts => texts;
        public static readonly List<string> Sounds = new List<string>();

        public static string DataPath
        {
            set
            {
                System.IO.Directory.CreateDirectory(value);
                Application.persistentDataPath = value;
            }
        }

        public static SystemLanguage SystemLanguage
        {
            set => Application.systemLanguage = value;
        }

        public static void Press(KeyCode key)
        {
            pressNext.Add(key);
            queued.Add(new Event { type = EventType.KeyDown, keyCode = key, screen = mouse });
        }

        public static void Hold(KeyCode key)
        {
            Press(key);
            holding.Add(key);
        }

        public static void Release(KeyCode key) => holding.Remove(key);

        public static void Click(float x, float y)
        {
            mouse = new Vector2(x, y);
            queued.Add(new Event { type = EventType.MouseDown, screen = mouse });
            queued.Add(new Event { type = EventType.MouseUp, screen = mouse });
        }

        public static void Type(string text)
        {
            foreach (char c in text)
            {
                if (c == '\b') queued.Add(new Event { type = EventType.KeyDown, keyCode = KeyCode.Backspace, screen = mouse });
                else queued.Add(new Event { type = EventType.KeyDown, character = c, screen = mouse });
            }
        }

        public static bool Shown(string part) => texts.Exists(d => d.Text.Contains(part));

        public static void Run(float seconds, float dt = 1 / 60f)
        {
            int n = Math.Max(0, (int)Math.Ceiling(seconds / dt - 1e-3));
            for (int i = 0; i < n; i++) Step(dt);
        }

        public static void Step(float dt = 1 / 60f)
        {
            Flush();
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            // Here deltaTime always equals the unscaled step. Unity multiplies it by
            // Time.timeScale and caps it at Time.maximumDeltaTime.
            Time.deltaTime = dt;
            Time.time += Time.deltaTime;
            RollInput();
            var events = new List<Event>(queued);
            queued.Clear();

            foreach (var (obj, at) in timed.ToArray())
            {
                if (Time.time < at) continue;
                timed.Remove((obj, at));
                Object.Destroy(obj);
            }

            var all = Behaviours();
            foreach (var b in all)
            {
                if (Live(b) && !b.started)
                {
                    b.started = true;
                    b.Call(b.Hooks.Start);
                }
            }
            foreach (var b in all)
            {
                if (Live(b) && b.started) b.Call(b.Hooks.Update);
            }
            foreach (var b in Behaviours())
            {
                foreach (var c in b.routines.ToArray())
                {
                    if (c.Ready && !b.gone) c.Advance();
                }
            }
            foreach (var b in Behaviours())
            {
                if (Live(b) && b.started) b.Call(b.Hooks.LateUpdate);
            }

            // In this stub a single Layout pass serves all queued input events and the Repaint
            // that follows. Unity sends a Layout event ahead of each event it delivers to OnGUI.
            Gui(new Event { type = EventType.Layout, screen = mouse }, null);
            foreach (var e in events) Gui(e, null);
            var drawn = new List<Drawn>();
            Gui(new Event { type = EventType.Repaint, screen = mouse }, drawn);
            texts = drawn;
            Event.current = null;
            Flush();
        }

        static void RollInput()
        {
            Input.down.Clear();
            foreach (var k in new List<KeyCode>(Input.held))
            {
                if (holding.Contains(k)) continue;
                Input.held.Remove(k);
            }
            foreach (var k in pressNext)
            {
                Input.down.Add(k);
                Input.held.Add(k);
            }
            pressNext.Clear();
        }

        // One OnGUI pass of one event through every behaviour that has OnGUI.
        static void Gui(Event e, List<Drawn> record)
        {
            foreach (var b in Behaviours())
            {
                if (b.Hooks.OnGUI == null || !Live(b)) continue;
                Event.current = e;
                GUI.Begin(b.GetInstanceID(), record);
                b.Call(b.Hooks.OnGUI);
            }
        }

        static bool Live(MonoBehaviour b) => !b.gone && b.awoken && b.on && b.gameObject.activeInHierarchy;

        static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in objects.ToArray())
            {
                if (go.gone || !go.activeInHierarchy) continue;
                foreach (var c in go.components)
                {
                    if (c is MonoBehaviour b && !b.gone) list.Add(b);
                }
            }
            return list;
        }

        internal static void Later(Object obj, float at) => timed.Add((obj, at));

        static void Flush()
        {
            while (pending.Count > 0)
            {
                var list = pending.ToArray();
                pending.Clear();
                foreach (var o in list) Kill(o);
            }
        }

        // Destroys at once: OnDisable then OnDestroy on every behaviour of the object and its children.
        internal static void Kill(Object obj)
        {
            if (obj.gone || obj.killing) return;
            obj.killing = true;
            if (obj is GameObject go)
            {
                var tree = go.Tree();
                var states = go.States();
                foreach (var (g, active) in states)
                {
                    g.killing = true;
                    foreach (var c in g.components.ToArray())
                    {
                        if (c is MonoBehaviour b && !b.gone)
                        {
                            b.StopAllCoroutines();
                            if (b.awoken && b.on && active) b.Call(b.Hooks.OnDisable);
                        }
                    }
                }
                foreach (var g in tree)
                {
                    foreach (var c in g.components.ToArray())
                    {
                        if (c is MonoBehaviour b && !b.gone && b.awoken) b.Call(b.Hooks.OnDestroy);
                    }
                }
                foreach (var g in tree)
                {
                    foreach (var c in g.components) c.gone = true;
                    g.gone = true;
                    objects.Remove(g);
                }
                go.transform.Detach();
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
                obj.killing = false;
                return;
            }
            else if (obj is Component comp)
            {
                if (comp is MonoBehaviour b)
                {
                    b.StopAllCoroutines();
                    if (b.awoken)
                    {
                        if (b.isActiveAndEnabled) b.Call(b.Hooks.OnDisable);
                        b.Call(b.Hooks.OnDestroy);
                    }
                }
                comp.gone = true;
                comp.gameObject?.components.Remove(comp);
            }
            obj.gone = true;
        }
    }
}
