// Stands in for Unity's UnityEngine.PlayerPrefs: a small key/value store kept in memory (Save marks it written).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();

        // How many times Save was called (a stand-in record).
        public static int SaveCount { get; private set; }

        public static void SetInt(string key, int value) => s_values[key] = value;
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => s_values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetFloat(string key, float value) => s_values[key] = value;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => s_values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static void SetString(string key, string value) => s_values[key] = value ?? "";
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => s_values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => s_values.ContainsKey(key);
        public static void DeleteKey(string key) => s_values.Remove(key);
        public static void DeleteAll() => s_values.Clear();
        /// <summary>
        /// This stub keeps values only in memory for the life of the process and Save only
        /// increments SaveCount, unlike Unity, which writes PlayerPrefs to persistent storage.
        /// </summary>
        public static void Save() => SaveCount++;

        internal static void Reset() { s_values.Clear(); SaveCount = 0; }
    }
}
