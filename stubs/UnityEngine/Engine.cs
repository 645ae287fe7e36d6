// Stand-in for the Unity engine's static services (no Unity here): console log, application,
// screen, PlayerPrefs kept in a file, the layer table and scene loading.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>Console output; callable from any thread.</summary>
    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogFormat(string format, params object[] args) { Console.WriteLine(format, args); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogWarningFormat(string format, params object[] args) { Console.WriteLine("Warning: " + string.Format(format, args)); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
        public static void LogErrorFormat(string format, params object[] args) { Console.Error.WriteLine("Error: " + string.Format(format, args)); }
        public static void LogException(Exception exception) { Console.Error.WriteLine("Exception: " + exception); }
    }

    public static class Application
    {
        /// <summary>
        /// Always true here; Unity gives false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying { get { return true; } }
    }

    /// <summary>The stand-in's screen: a fixed size that the host may change.</summary>
    public static class Screen
    {
        /// <summary>
        /// These are plain fields that only change when the host sets them; Unity's Screen.width
        /// and Screen.height are read-only and follow the size of the actual window.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    /// <summary>
    /// Key-value settings kept in one file (PLAYERPREFS_FILE, else playerprefs.txt in the local
    /// application data folder under "UnityStandIn"): read on first use, written by Save and when
    /// the host quits.
    /// </summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values;

        private static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PLAYERPREFS_FILE");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UnityStandIn", "playerprefs.txt");
                return path;
            }
        }

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                {
                    values = new Dictionary<string, string>();
                    string path = FilePath;
                    if (File.Exists(path))
                    {
                        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                        {
                            int tab = line.IndexOf('\t');
                            if (tab > 0)
                                values[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
                        }
                    }
                }
                return values;
            }
        }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }

        public static void SetInt(string key, int value) { Values[key] = "i" + value.ToString(CultureInfo.InvariantCulture); }
        public static void SetFloat(string key, float value) { Values[key] = "f" + value.ToString("R", CultureInfo.InvariantCulture); }
        public static void SetString(string key, string value) { Values[key] = "s" + value; }

        public static int GetInt(string key, int defaultValue)
        {
            string v;
            int result;
            return Values.TryGetValue(key, out v) && v.StartsWith("i") && int.TryParse(v.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue)
        {
            string v;
            float result;
            return Values.TryGetValue(key, out v) && v.StartsWith("f") && float.TryParse(v.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        public static string GetString(string key, string defaultValue)
        {
            string v;
            return Values.TryGetValue(key, out v) && v.StartsWith("s") ? v.Substring(1) : defaultValue;
        }

        public static void Save()
        {
            if (values == null)
                return;
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var lines = new List<string>();
            foreach (var pair in values)
                lines.Add(Escape(pair.Key) + "\t" + Escape(pair.Value));
            File.WriteAllLines(path, lines, Encoding.UTF8);
        }

        private static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// The layer table: Unity's built-in layers and the game's own (Ground, Wheels,
    /// ExternalEnvironment, Hazards).
    /// </summary>
    public struct LayerMask
    {
        private static readonly string[] layerNames = new string[32];

        static LayerMask()
        {
            layerNames[0] = "Default";
            layerNames[1] = "TransparentFX";
            layerNames[2] = "Ignore Raycast";
            layerNames[4] = "Water";
            layerNames[5] = "UI";
            layerNames[8] = "Ground";
            layerNames[9] = "Wheels";
            layerNames[10] = "ExternalEnvironment";
            layerNames[11] = "Hazards";
        }

        public int value;

        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int value) { return new LayerMask { value = value }; }

        public static int NameToLayer(string layerName) { return Array.IndexOf(layerNames, layerName); }

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                    mask |= 1 << layer;
            }
            return mask;
        }
    }

    /// <summary>No asset folder stands behind the stand-in: every load finds nothing.</summary>
    public static class Resources
    {
        /// <summary>
        /// Ignores path and gives null every time; Unity returns the asset found at that path under
        /// a Resources folder, and null only when none matches.
        /// </summary>
        public static Object Load(string path) { return null; }
    }
}

namespace UnityEngine.Assertions
{
    /// <summary>Unity's assertions; the project only names the namespace.</summary>
    public static class Assert { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    /// <summary>
    /// No scene files stand behind the stand-in: LoadScene, at the end of the frame, destroys what
    /// DontDestroyOnLoad did not keep and makes the named scene the active one.
    /// </summary>
    public static class SceneManager
    {
        private static string activeScene = "";
        private static string pendingScene;

        public static Scene GetActiveScene() { return new Scene { name = activeScene }; }

        /// <summary>
        /// Any name is queued, and ApplyPendingLoad later makes it the active scene; Unity logs an
        /// error and loads nothing when the named scene is not in the build settings.
        /// </summary>
        public static void LoadScene(string sceneName) { pendingScene = sceneName; }

        internal static void ApplyPendingLoad()
        {
            if (pendingScene == null)
                return;
            string next = pendingScene;
            pendingScene = null;
            foreach (GameObject go in PlayerLoop.AllGameObjects())
                if (!go.destroyed && go.transform.parent == null && !go.keptOnLoad)
                    PlayerLoop.DestroyNow(go);
            activeScene = next;
        }

        internal static void Reset()
        {
            activeScene = "";
            pendingScene = null;
        }
    }
}
