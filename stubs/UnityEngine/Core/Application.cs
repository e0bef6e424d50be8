// Stand-in of the engine's Application: facts about the running player, read from the process.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        static string s_persistent, s_cache;

        public static bool isBatchMode => Array.Exists(Environment.GetCommandLineArgs(), a => a.Equals("-batchmode", StringComparison.OrdinalIgnoreCase));
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool isFocused { get; private set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Always LinuxPlayer, whatever system runs the process.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static string version { get; set; } = "1.0";
        const string productName = "Valberex";
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');

        public static string persistentDataPath => s_persistent ??= Made(Path.Combine(Path.GetTempPath(), productName, "persistent"));
        public static string temporaryCachePath => s_cache ??= Made(Path.Combine(Path.GetTempPath(), productName, "cache"));

        static string Made(string dir) { Directory.CreateDirectory(dir); return dir; }

        /// <summary>Set by Quit; the host reads it to end its frame loop.</summary>
        public static bool quitRequested { get; private set; }

        public static event Action<bool> focusChanged;

        /// <summary>Stand-in only: the host tells the player it gained or lost focus.</summary>
        public static void SetFocus(bool focused)
        {
            if (isFocused == focused) return;
            isFocused = focused;
            focusChanged?.Invoke(focused);
        }

        public static void Quit() => Quit(0);

        /// <summary>
        /// exitCode is ignored and the process keeps running; Unity's Quit ends the player.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (quitRequested) return;
            quitRequested = true;
            foreach (var go in EngineLoop.AllGameObjects())
                foreach (var c in go.ComponentList().ToArray())
                    if (c is MonoBehaviour) Lifecycle.Send(c, "OnApplicationQuit");
        }

        internal static void Reset()
        {
            quitRequested = false;
            isFocused = true;
            targetFrameRate = -1;
        }

    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, Android = 11, LinuxPlayer = 13 }

    public enum SystemLanguage { English = 10, Turkish = 37 }
}
