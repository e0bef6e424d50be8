// Stand-in of the engine's PlayerPrefs: key/value settings kept in a JSON file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_values;
        static string s_path;

        /// <summary>Stand-in only: the file the prefs live in (default: persistentDataPath/PlayerPrefs.json). Setting it reloads.</summary>
        public static string FilePath
        {
            get => s_path ??= Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
            set { s_path = value; s_values = null; }
        }

        static Dictionary<string, string> Values
        {
            get
            {
                if (s_values != null) return s_values;
                s_values = new Dictionary<string, string>();
                try
                {
                    if (File.Exists(FilePath))
                        s_values = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? s_values;
                }
                catch (Exception e) when (e is IOException || e is JsonException) { Debug.LogWarning($"PlayerPrefs: {e.Message}"); }
                return s_values;
            }
        }

        static string Get(string key) => Values.TryGetValue(key, out var v) ? v : null;

        public static int GetInt(string key, int defaultValue = 0)
            => int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f)
            => float.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Get(key) ?? defaultValue;

        public static void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);
        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        public static void SetString(string key, string value) => Values[key] = value ?? "";

        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save()
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
        }

        /// <summary>Forgets what is in memory; the next read loads the file again.</summary>
        internal static void Reset() => s_values = null;
    }
}
