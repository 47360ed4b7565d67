// Stand-in for the Unity engine: Application, Debug, Time, Input, Screen, PlayerPrefs, JsonUtility, Resources, scenes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer, LinuxPlayer, OSXPlayer, WindowsEditor, LinuxEditor }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static CancellationTokenSource QuitSource = new CancellationTokenSource();
        private static string _dataPath;

        /// <summary>The executable's name: the entry assembly's, as the apphost is named after it.</summary>
        public static string ExecutableName =>
            Assembly.GetEntryAssembly()?.GetName().Name ?? "DOUGA";

        /// <summary>&lt;exe folder&gt;/&lt;exe name&gt;_Data; a test may point it elsewhere.</summary>
        public static string dataPath
        {
            get => _dataPath ??= Path.Combine(AppContext.BaseDirectory, ExecutableName + "_Data").Replace('\\', '/');
            set => _dataPath = value;
        }
        public static string streamingAssetsPath => dataPath + "/StreamingAssets";
        public static string persistentDataPath => Home(".config/unity3d/IxriTor/" + ExecutableName);
        public static string temporaryCachePath => Home(".cache/unity3d/IxriTor/" + ExecutableName);
        /// <summary>
        /// Always LinuxPlayer in this stub, whatever the OS, while Unity reports the platform it
        /// actually runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isPlaying => true;
        public static string productName => ExecutableName;
        /// <summary>
        /// Fixed at "1.0" here; Unity returns the version set in the player settings of the build.
        /// </summary>
        public static string version => "1.0";
        public static CancellationToken exitCancellationToken => QuitSource.Token;

        private static string Home(string sub)
        {
            string p = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? Path.GetTempPath(), sub);
            Directory.CreateDirectory(p);
            return p;
        }

        public static void Quit() => PlayerLoop.Quit();

        /// <summary>There is no browser here: the address is printed.</summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);

        internal static void RaiseLog(string condition, string stack, LogType type)
        {
            try { logMessageReceived?.Invoke(condition, stack, type); }
            catch (Exception e) { Console.Error.WriteLine("log handler failed: " + e.Message); }
        }
    }

    public static class SystemInfo
    {
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    }

    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);
        public static void Log(object message, Object context) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogWarning(object message, Object context) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);
        public static void LogError(object message, Object context) => Write(message, LogType.Error);
        public static void LogFormat(string format, params object[] args) => Write(string.Format(format, args), LogType.Log);
        public static void LogException(Exception e) => Write(e.GetType().Name + ": " + e.Message, LogType.Exception, e.StackTrace);
        public static void LogException(Exception e, Object context) => LogException(e);

        private static void Write(object message, LogType type, string stack = "")
        {
            string text = message?.ToString() ?? "Null";
            Console.Error.WriteLine($"[{type}] {text}");
            Application.RaiseLog(text, stack ?? "", type);
        }
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        private static float _last;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;
        public static int frameCount { get; private set; }

        internal static void NextFrame()
        {
            float now = realtimeSinceStartup;
            deltaTime = frameCount == 0 ? 0f : Math.Min(now - _last, 0.333f);
            _last = now;
            time = now;
            frameCount++;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>Keys are fed by the host's typed commands; a pressed key is down for one frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly List<(KeyCode key, KeyCode[] mods)> _pending = new List<(KeyCode, KeyCode[])>();
        private static readonly HashSet<KeyCode> _releaseAfterFrame = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static bool anyKeyDown => _down.Count > 0;

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetKey(KeyCode key) => _held.Contains(key);
        /// <summary>
        /// Always false in this stub, since a pressed key is just dropped after its frame; Unity
        /// reports true in the frame a key is released.
        /// </summary>
        public static bool GetKeyUp(KeyCode key) => false;
        /// <summary>
        /// Mouse buttons are never pressed in this stub, so both calls always give false, unlike
        /// Unity, which reports the real button state.
        /// </summary>
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButton(int button) => false;

        /// <summary>Host side: the key (with modifiers held) goes down in the next frame.</summary>
        public static void Press(KeyCode key, params KeyCode[] modifiers) => _pending.Add((key, modifiers));

        internal static void BeginFrame()
        {
            foreach (var (key, mods) in _pending)
            {
                _down.Add(key);
                _held.Add(key);
                _releaseAfterFrame.Add(key);
                foreach (var m in mods) { _held.Add(m); _releaseAfterFrame.Add(m); }
            }
            _pending.Clear();
        }

        internal static void EndFrame()
        {
            _down.Clear();
            foreach (var k in _releaseAfterFrame) _held.Remove(k);
            _releaseAfterFrame.Clear();
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
    }

    /// <summary>Kept in a JSON file under persistentDataPath, written on every change.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> _values;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                {
                    var raw = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath));
                    foreach (var kv in raw) _values[kv.Key] = kv.Value is double d ? (float)d : kv.Value is long l ? (int)l : kv.Value;
                }
                return _values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static int GetInt(string key, int def = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : def;
        public static float GetFloat(string key, float def = 0f) => Values.TryGetValue(key, out var v) ? (v is float f ? f : v is int i ? i : def) : def;
        public static string GetString(string key, string def = "") => Values.TryGetValue(key, out var v) && v is string s ? s : def;
        public static void SetInt(string key, int value) { Values[key] = value; Save(); }
        public static void SetFloat(string key, float value) { Values[key] = value; Save(); }
        public static void SetString(string key, string value) { Values[key] = value; Save(); }
        public static void DeleteKey(string key) { Values.Remove(key); Save(); }
        public static void DeleteAll() { Values.Clear(); Save(); }
        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values));

        /// <summary>Forgets the loaded values, so the next read comes from the file (tests change HOME).</summary>
        public static void Reload() => _values = null;
    }

    /// <summary>Unity's rules: public fields and [SerializeField] fields, no properties.</summary>
    public static class JsonUtility
    {
        private sealed class UnityContract : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type t)
            {
                var list = new List<MemberInfo>();
                for (var ty = t; ty != null && ty != typeof(object); ty = ty.BaseType)
                {
                    foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        // Takes every public or [SerializeField] field of any type, so
                        // dictionaries are written and read too; Unity's JsonUtility skips
                        // Dictionary fields.
                        if (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) list.Insert(0, f);
                    }
                }
                return list;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization ms)
            {
                var p = base.CreateProperty(member, ms);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        private static JsonSerializerSettings Settings(bool pretty) => new JsonSerializerSettings
        {
            ContractResolver = new UnityContract(),
            Formatting = pretty ? Formatting.Indented : Formatting.None,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonConvert.SerializeObject(obj, Settings(prettyPrint));
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            return JsonConvert.DeserializeObject(json, type, Settings(false));
        }
        public static void FromJsonOverwrite(string json, object target) => JsonConvert.PopulateObject(json, target, Settings(false));
    }

    /// <summary>No assets are bundled: nothing is found.</summary>
    public static class Resources
    {
        /// <summary>
        /// Always null in this stub, while Unity loads the asset from a Resources folder when one
        /// is there.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// Jumps from 0 to 1 with nothing between, while Unity reports progress as the operation
        /// goes on.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
        public int buildIndex;
    }

    public static class SceneManager
    {
        /// <summary>
        /// Always the same "Main" scene at index 0 in this stub, unlike Unity, which returns the
        /// scene that is actually loaded.
        /// </summary>
        public static Scene GetActiveScene() => new Scene { name = "Main", buildIndex = 0 };

        /// <summary>Reloads at the end of the frame: the scene's objects go, DontDestroyOnLoad ones stay.</summary>
        public static void LoadScene(int index) => ScheduleReload();
        /// <summary>
        /// The name is ignored and the one scene is built again, unlike Unity, which loads the
        /// named scene.
        /// </summary>
        public static void LoadScene(string name) => ScheduleReload();

        private static void ScheduleReload()
        {
            void Once() { PlayerLoop.AfterFrame -= Once; PlayerLoop.ReloadScene(); }
            PlayerLoop.AfterFrame += Once;
        }
    }
}
