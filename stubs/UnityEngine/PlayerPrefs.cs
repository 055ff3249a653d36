// Stand-in for Unity's engine, written for this project: PlayerPrefs, kept in memory and saved to ~/.config/EmberRail/PlayerPrefs.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Preferences live in memory and are written by Save() (the host calls it at quit, as Unity
    /// does). The file is $HOME/.config/EmberRail/PlayerPrefs.json; it is read on first access and
    /// read again if HOME now points somewhere else. Each value remembers whether it is an int, a
    /// float or a string, and a getter of another type returns its default, as Unity does.
    /// </summary>
    public static class PlayerPrefs
    {
        enum Tag { Int, Float, String }

        struct Entry
        {
            public Tag Tag;
            public int Int;
            public float Float;
            public string String;
        }

        static readonly object gate = new object();
        static Dictionary<string, Entry> values;
        static string loadedPath;
        static bool dirty;

        public static void SetInt(string key, int value)
        {
            Set(key, new Entry { Tag = Tag.Int, Int = value });
        }

        public static int GetInt(string key, int defaultValue)
        {
            return TryGet(key, Tag.Int, out Entry e) ? e.Int : defaultValue;
        }

        public static void SetFloat(string key, float value)
        {
            Set(key, new Entry { Tag = Tag.Float, Float = value });
        }

        public static float GetFloat(string key, float defaultValue)
        {
            return TryGet(key, Tag.Float, out Entry e) ? e.Float : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Set(key, new Entry { Tag = Tag.String, String = value ?? "" });
        }

        public static string GetString(string key)
        {
            return TryGet(key, Tag.String, out Entry e) ? e.String : "";
        }

        public static bool HasKey(string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate) return Values().ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate) { if (Values().Remove(key)) dirty = true; }
        }

        /// <summary>Writes the preferences file if anything changed since it was read or saved.</summary>
        public static void Save()
        {
            lock (gate)
            {
                Values();
                if (!dirty) return;
                var root = new JObject();
                foreach (KeyValuePair<string, Entry> item in values)
                {
                    JToken value;
                    string type;
                    switch (item.Value.Tag)
                    {
                        case Tag.Int: type = "int"; value = new JValue(item.Value.Int); break;
                        // The float is kept as its round-trip text so it reloads bit for bit.
                        case Tag.Float: type = "float"; value = new JValue(item.Value.Float.ToString("R", CultureInfo.InvariantCulture)); break;
                        default: type = "string"; value = new JValue(item.Value.String); break;
                    }
                    root[item.Key] = new JObject { ["type"] = type, ["value"] = value };
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(loadedPath));
                    string temporary = loadedPath + ".tmp";
                    File.WriteAllText(temporary, root.ToString(Formatting.Indented));
                    File.Move(temporary, loadedPath, true);
                    dirty = false;
                }
                catch (IOException) { } // like Unity, a failed save does not throw into the game
                catch (UnauthorizedAccessException) { }
            }
        }

        static void Set(string key, Entry entry)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate)
            {
                Values()[key] = entry;
                dirty = true;
            }
        }

        static bool TryGet(string key, Tag tag, out Entry entry)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate)
                return Values().TryGetValue(key, out entry) && entry.Tag == tag;
        }

        static string FilePath()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            if (string.IsNullOrEmpty(home)) home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.GetFullPath(Path.Combine(home ?? "", ".config", "EmberRail", "PlayerPrefs.json"));
        }

        /// <summary>The in-memory table, (re)loaded when first used or when HOME changed.</summary>
        static Dictionary<string, Entry> Values()
        {
            string path = FilePath();
            if (values != null && path == loadedPath) return values;
            values = Load(path);
            loadedPath = path;
            dirty = false;
            return values;
        }

        static Dictionary<string, Entry> Load(string path)
        {
            var result = new Dictionary<string, Entry>(StringComparer.Ordinal);
            JObject root;
            try
            {
                if (!File.Exists(path)) return result;
                // Dates are not parsed, so a string value reads back exactly as it was stored.
                using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None })
                    root = JObject.Load(reader);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException)
            {
                return result; // an unreadable file counts as no preferences
            }
            foreach (KeyValuePair<string, JToken> item in root)
            {
                if (!(item.Value is JObject record)) continue;
                JToken value = record["value"];
                if (value == null) continue;
                try
                {
                    switch ((string)record["type"])
                    {
                        case "int":
                            result[item.Key] = new Entry { Tag = Tag.Int, Int = (int)value };
                            break;
                        case "float":
                            float f = value.Type == JTokenType.String
                                ? float.Parse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture)
                                : (float)value;
                            result[item.Key] = new Entry { Tag = Tag.Float, Float = f };
                            break;
                        case "string":
                            result[item.Key] = new Entry { Tag = Tag.String, String = (string)value ?? "" };
                            break;
                    }
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
                {
                    // A malformed entry is dropped; the others still load.
                }
            }
            return result;
        }
    }
}
