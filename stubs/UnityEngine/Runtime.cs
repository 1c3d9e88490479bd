// Stand-in for the Unity engine's runtime services: Time, Debug, Application, PlayerPrefs (kept in a file), Resources
// (read from the Resources folder beside the program), Input (fed by the host), KeyCode (Unity's numeric values),
// Screen, Display, SystemInfo, textures and fonts (kept, never drawn) and the script attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale = 1f;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            Input.NextFrame();
        }
    }

    public static class Debug
    {
        /// <summary>Where the log goes (the host may point it elsewhere).</summary>
        public static TextWriter output = Console.Error;
        public static void Log(object message) => output.WriteLine(message);
        public static void LogWarning(object message) => output.WriteLine("Warning: " + message);
        public static void LogError(object message) => output.WriteLine("Error: " + message);
        public static void LogException(Exception e) => output.WriteLine("Exception: " + e);
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        static string root = Path.Combine(AppContext.BaseDirectory, "data");
        /// <summary>The host chooses the one folder that holds the program's data.</summary>
        public static void UseDataFolder(string folder) { root = Path.GetFullPath(folder); PlayerPrefs.Reload(); }
        public static string dataPath => Created(Path.Combine(root, "Data"));
        public static string persistentDataPath => Created(Path.Combine(root, "Persistent"));
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        /// <summary>
        /// The platform is always WindowsPlayer in this stub, whatever the host runs on, unlike
        /// Unity, which reports the platform actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static string version = "1.0.0";
        public static bool isPlaying => true;
        public static bool quitRequested { get; internal set; }
        /// <summary>
        /// Quit only sets quitRequested here and nothing stops, unlike Unity, which closes the
        /// player.
        /// </summary>
        public static void Quit() => quitRequested = true;
        /// <summary>
        /// OpenURL only writes the address to the log in this stub, unlike Unity, which opens it in
        /// the browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
        static string Created(string path) { Directory.CreateDirectory(path); return path; }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> values;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, JsonElement> Values => values ??= System.IO.File.Exists(File)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(System.IO.File.ReadAllText(File)) : new();
        internal static void Reload() => values = null;

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void SetInt(string key, int value) => Values[key] = JsonSerializer.SerializeToElement(value);
        public static void SetFloat(string key, float value) => Values[key] = JsonSerializer.SerializeToElement(value);
        public static void SetString(string key, string value) => Values[key] = JsonSerializer.SerializeToElement(value);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void DeleteAll() => Values.Clear();
        /// <summary>
        /// Values reach the file only when Save is called; Unity also writes preferences when the
        /// application quits, and this stub does not.
        /// </summary>
        public static void Save() => System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Values));
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
            var file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
            // Any type but TextAsset gives null in this stub, unlike Unity, which also loads
            // textures, sprites and other assets.
            if (file == null || typeof(T) != typeof(TextAsset)) return null;
            return (T)(Object)new TextAsset(System.IO.File.ReadAllText(file)) { name = Path.GetFileName(path) };
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new(), down = new(), up = new(), buttons = new();
        static readonly Queue<KeyCode[]> frames = new();
        public static Vector3 mousePosition { get; set; }

        /// <summary>The host's typed keys, as a person presses a combination: the first goes down in the next frame,
        /// each further one a frame later while the earlier stay held; all are released in the frame after the last.</summary>
        public static void Press(params KeyCode[] keys)
        {
            for (int i = 1; i <= keys.Length; i++) frames.Enqueue(keys[..i]);
            frames.Enqueue(Array.Empty<KeyCode>());
        }
        /// <summary>A mouse button the host holds (true) or lets go (false) from the next frame on.</summary>
        public static void SetMouseButton(int button, bool pressed) { if (pressed) buttons.Add(KeyCode.Mouse0 + button); else buttons.Remove(KeyCode.Mouse0 + button); }
        public static bool pending => frames.Count > 0 || held.Count > 0;

        internal static void NextFrame()
        {
            var now = new HashSet<KeyCode>(frames.TryDequeue(out var keys) ? keys : Array.Empty<KeyCode>());
            now.UnionWith(buttons);
            down.Clear(); down.UnionWith(now.Except(held));
            up.Clear(); up.UnionWith(held.Except(now));
            held.Clear(); held.UnionWith(now);
        }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print, SysReq, Break, Menu,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>
        /// The dpi is fixed at 96 here, unlike Unity, which reports the device's own value.
        /// </summary>
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; fullScreen = fullscreen; }
    }

    public class Display
    {
        /// <summary>
        /// Two displays are listed until the host calls SetMonitorCount, unlike Unity, which lists
        /// the monitors actually connected.
        /// </summary>
        public static Display[] displays { get; private set; } = { new(), new() };
        /// <summary>How many monitors the host says are connected.</summary>
        public static void SetMonitorCount(int count) => displays = Enumerable.Range(0, Math.Max(1, count)).Select(_ => new Display()).ToArray();
        public int systemWidth => 1920;
        public int systemHeight => 1080;
        public int renderingWidth => systemWidth;
        public int renderingHeight => systemHeight;
        public bool active { get; private set; }
        public void Activate() => active = true;
        /// <summary>
        /// SetParams ignores all its arguments in this stub, unlike Unity, which sets the display
        /// window's size and position on Windows.
        /// </summary>
        public void SetParams(int width, int height, int x, int y) { }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier => File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string processorType => Environment.ProcessorCount + " cores, " + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        /// <summary>
        /// Always "None" here, unlike Unity, which names the actual graphics card.
        /// </summary>
        public static string graphicsDeviceName => "None";
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { RGBA32 = 4, RGB24 = 3, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7, ARGBHalf = 2 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) => Resize(width, height);
        void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixels(Color[] colors) => colors.CopyTo(pixels, 0);
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>
        /// Apply does nothing in this stub, unlike Unity, which uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>Takes the picture's size from a PNG or JPEG header; the pixels are not decoded (nothing is drawn).</summary>
        public bool LoadImage(byte[] data)
        {
            // After a successful load, every pixel is the default color, since Resize makes a
            // fresh array; Unity fills the texture with the decoded image.
            if (data.Length > 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                Resize(BigEndian(data, 16), BigEndian(data, 20));
                return true;
            }
            for (int i = 2; data.Length > 10 && data[0] == 0xFF && data[1] == 0xD8 && i + 9 < data.Length;)
            {
                if (data[i] != 0xFF) return false;
                byte marker = data[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    Resize((data[i + 7] << 8) | data[i + 8], (data[i + 5] << 8) | data[i + 6]);
                    return true;
                }
                i += 2 + ((data[i + 2] << 8) | data[i + 3]);
            }
            return false;
        }
        static int BigEndian(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
    }

    public class RenderTexture : Texture
    {
        public int antiAliasing { get; set; } = 1;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) { this.width = width; this.height = height; }
        /// <summary>
        /// Create reports success without allocating anything, unlike Unity, which makes the
        /// texture on the GPU.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect };
    }

    public class Material : Object
    {
        readonly HashSet<string> keywords = new();
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Camera : Behaviour { }

    public static class Cursor { }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class SpaceAttribute : Attribute { public SpaceAttribute(float height = 8) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute(int minLines = 3, int maxLines = 3) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] types;
        public RequireComponent(params Type[] types) => this.types = types;
    }
}

namespace UnityEngine.SceneManagement { public static class SceneManager { } }
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On } }
namespace UnityEngine.SocialPlatforms.Impl { public class Score { } }
