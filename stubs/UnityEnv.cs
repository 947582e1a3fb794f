// Stand-in for the Unity engine (UnityEngine): time, input and key codes, cursor, screen,
// application, debug log, audio, textures and Resources. Stand.Frames sets time and input.
using System;
using System.Collections.Generic;
using System.IO;
using Stand;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Equals unscaledTime in this stub, so it moves only when Frames.Step adds a frame's dt
        /// and stays still within a frame. In Unity it is wall-clock time that keeps advancing
        /// during a frame.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        Backspace = 8, Escape = 27, F1 = 282, F7 = 288, LeftAlt = 308,
    }

    public enum IMECompositionMode { On = 1, Off }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static IMECompositionMode imeCompositionMode { get; set; }
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed sizes in this stub; Unity reports the actual window or display resolution.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public enum SystemLanguage
    {
        Arabic = 1, Chinese = 6, Danish = 8, Dutch, English, Finnish = 13, French, German, Italian = 21,
        Japanese, Korean, Polish = 27, Portuguese, Russian = 30, Spanish = 34, Swedish, Thai, Turkish, Ukrainian,
        ChineseSimplified = 40, ChineseTraditional,
    }

    public static class Application
    {
        static string dataPath;
        public static string persistentDataPath
        {
            get
            {
                if (dataPath == null)
                {
                    dataPath = Path.Combine(Path.GetTempPath(), "stand-data-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                    Directory.CreateDirectory(dataPath);
                }
                return dataPath;
            }
            internal set => dataPath = value;
        }
        public static SystemLanguage systemLanguage { get; internal set; } = SystemLanguage.English;
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public sealed class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int channels { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, channels = channels, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public float spatialBlend;
        public bool playOnAwake = true, ignoreListenerPause;
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            // Records only the clip's name for Frames.Sounds and ignores volumeScale; Unity plays
            // the clip.
            if (clip != null) Frames.Sounds.Add(clip.name);
        }
    }

    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;

        /// <summary>
        /// Width and height are ignored; Unity creates a texture of that size.
        /// </summary>
        public Texture2D(int width, int height) { }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) white = new Texture2D(4, 4) { name = "UnityWhite" };
                return white;
            }
        }
    }

    // Resources.Load reads a registry the game stand-in fills. A registered or Asset()ed GameObject
    // is a prefab: outside the scene, no callbacks, never found; Instantiate copies it into the
    // scene. Mark it as an asset right after `new GameObject`, before adding components, so no
    // Awake runs on the prefab itself.
    public static class Resources
    {
        static readonly Dictionary<string, Object> registry = new Dictionary<string, Object>();

        public static void Register(string path, Object obj)
        {
            Asset(obj);
            registry[path] = obj;
        }
        public static void Register(GameObject prefab) => Register(prefab.name, prefab);

        public static T Asset<T>(T obj) where T : Object
        {
            (obj as GameObject ?? (obj as Component)?.gameObject)?.MakeAsset();
            return obj;
        }

        public static T Load<T>(string path) where T : Object
        {
            if (path == null || !registry.TryGetValue(path, out var obj)) return null;
            if (obj is T t) return t;
            return obj is GameObject go ? go.GetComponent<T>() : null;
        }
    }
}
