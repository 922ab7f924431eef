// Stand-in for BepInEx.Configuration's ConfigFile and ConfigEntry, written from what the mod calls: a plain
// "[Section]" / "Key = value" file, written with the defaults (descriptions as "# " comments) when a key is
// missing, read back when present.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Keeps a config file's sections and raw values in memory and reads them once if the file
    /// exists. It rewrites the whole file on every Store, whether Bind is filling in a missing
    /// default or an entry's Value is being set.
    /// </summary>
    public class ConfigFile
    {
        // Section -> key -> raw value, in file order; keys no one has bound are kept as they are.
        readonly Dictionary<string, Dictionary<string, string>> values = new Dictionary<string, Dictionary<string, string>>();
        readonly Dictionary<(string, string), string> descriptions = new Dictionary<(string, string), string>();

        readonly string path;

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (File.Exists(configPath)) Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            descriptions[(section, key)] = description;
            // Each Bind makes a new entry in this stub, so binding the same key twice gives two
            // entries that do not see each other's values. BepInEx returns the entry it already
            // bound for that key.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue);
            // A value that does not parse leaves the default in use and the file as the user wrote it.
            if (TryGetRaw(section, key, out string raw)) { if (TryParse(raw, out T stored)) entry.Load(stored); }
            else Store(section, key, Format(defaultValue));
            return entry;
        }

        internal void Store(string section, string key, string raw)
        {
            if (!values.TryGetValue(section, out Dictionary<string, string> keys)) values[section] = keys = new Dictionary<string, string>();
            keys[key] = raw;
            Save();
        }

        bool TryGetRaw(string section, string key, out string raw)
        {
            raw = null;
            return values.TryGetValue(section, out Dictionary<string, string> keys) && keys.TryGetValue(key, out raw);
        }

        void Read()
        {
            string section = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                if (!values.TryGetValue(section, out Dictionary<string, string> keys)) values[section] = keys = new Dictionary<string, string>();
                keys[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        void Save()
        {
            var text = new StringBuilder();
            foreach (KeyValuePair<string, Dictionary<string, string>> section in values)
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (KeyValuePair<string, string> pair in section.Value)
                {
                    if (descriptions.TryGetValue((section.Key, pair.Key), out string description) && !string.IsNullOrEmpty(description))
                        foreach (string line in description.Split('\n')) text.Append("# ").Append(line.TrimEnd('\r')).Append('\n');
                    text.Append(pair.Key).Append(" = ").Append(pair.Value).Append("\n\n");
                }
            }
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(path, text.ToString());
        }

        internal static string Format<T>(T value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        static bool TryParse<T>(string raw, out T value)
        {
            value = default;
            try
            {
                if (typeof(T).IsEnum) value = (T)Enum.Parse(typeof(T), raw, true);
                else if (typeof(T) == typeof(bool)) value = (T)(object)bool.Parse(raw);
                else value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException
                || exception is InvalidCastException || exception is OverflowException)
            {
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile file;
        readonly string section, key;
        T current;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue)
        {
            this.file = file;
            this.section = section;
            this.key = key;
            current = defaultValue;
        }

        // Setting it writes the file.
        public T Value
        {
            get => current;
            set
            {
                current = value;
                file.Store(section, key, ConfigFile.Format(value));
            }
        }

        internal void Load(T stored) => current = stored;
    }
}
