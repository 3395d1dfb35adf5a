// Stand-in for Unity: PlayerPrefs, small named settings kept between runs, here in
// persistentDataPath/prefs.json.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Named settings kept in a file under persistentDataPath; read on first use, written by Save and on quit.</summary>
    public class PlayerPrefs
    {
        private static Dictionary<string, string> s_values;

        private static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "prefs.json"); }
        }

        private static Dictionary<string, string> Values
        {
            get
            {
                if (s_values == null)
                {
                    s_values = new Dictionary<string, string>();
                    try
                    {
                        if (File.Exists(FilePath))
                        {
                            Dictionary<string, string> read = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
                            if (read != null)
                            {
                                s_values = read;
                            }
                        }
                    }
                    catch (JsonException)
                    {
                        // An unreadable file counts as no settings, as a damaged preferences store does in Unity.
                    }
                }
                return s_values;
            }
        }

        /// <summary>The text kept under the key, or defaultValue when there is none.</summary>
        public static string GetString(string key, string defaultValue)
        {
            string value;
            return Values.TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>Keeps a text under the key; it reaches the file on Save or on quit.</summary>
        public static void SetString(string key, string value)
        {
            Values[key] = value;
        }

        /// <summary>Writes the settings to the file.</summary>
        public static void Save()
        {
            if (s_values == null)
            {
                return;
            }
            File.WriteAllText(FilePath, JsonSerializer.Serialize(s_values, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>Forgets the settings read so far; the file is read again on next use.</summary>
        internal static void ClearCache()
        {
            s_values = null;
        }
    }
}
