// Stand-in for Plugin.Settings (Plugin.Settings.CrossSettings): settings kept as a JSON object of strings in
// <LocalApplicationData>/EBike/settings.json (on Linux under XDG_DATA_HOME). The file is read once per instance
// and written whole on each change; Current gives a new instance when that path changes (e.g. another XDG_DATA_HOME).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        static readonly object gate = new object();
        static JsonFileSettings current;

        public static ISettings Current
        {
            get
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "EBike", "settings.json");
                lock (gate)
                {
                    if (current == null || current.FilePath != path)
                        current = new JsonFileSettings(path);
                    return current;
                }
            }
        }
    }

    class JsonFileSettings : ISettings
    {
        public readonly string FilePath;
        readonly Dictionary<string, string> values;

        public JsonFileSettings(string path)
        {
            FilePath = path;
            values = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }

        /// <summary>
        /// The fileName argument is ignored here, so every key lives in the one settings.json; in
        /// Plugin.Settings it selects a separate preferences store on the device.
        /// </summary>
        public string GetValueOrDefault(string key, string defaultValue, string fileName = null)
        {
            lock (values)
                return values.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public bool AddOrUpdateValue(string key, string value, string fileName = null)
        {
            lock (values)
            {
                values[key] = value;
                Save();
            }
            return true;
        }

        public void Remove(string key, string fileName = null)
        {
            lock (values)
                if (values.Remove(key))
                    Save();
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, FilePath, true);
        }
    }
}
