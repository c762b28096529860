// Stand-in for Xam.Plugins.Settings: key=value lines in <LocalApplicationData>/Nautilus/settings.txt,
// read at first use and rewritten on each change, so settings survive a restart as on a phone.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    /// <summary>
    /// Only getting and adding exist here. The library's interface also has Remove.
    /// </summary>
    public interface ISettings
    {
        T GetValueOrDefault<T>(string key, T defaultValue);
        /// <summary>
        /// Returns nothing here. The library's AddOrUpdateValue returns a bool telling whether the
        /// value was stored.
        /// </summary>
        void AddOrUpdateValue<T>(string key, T value);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        static readonly Lazy<ISettings> current = new Lazy<ISettings>(() => new FileSettings(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Nautilus", "settings.txt")));

        public static ISettings Current => current.Value;
    }

    sealed class FileSettings : ISettings
    {
        readonly object gate = new object();
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public FileSettings(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    values[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        }

        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            lock (gate)
            {
                if (!values.TryGetValue(key, out string text))
                    return defaultValue;
                // Values are read back through a TypeDescriptor converter from invariant text, so
                // any type with such a converter works here. The library accepts only its own
                // fixed set of value types.
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }
        }

        public void AddOrUpdateValue<T>(string key, T value)
        {
            lock (gate)
            {
                values[key] = TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, values.Select(kv => kv.Key + "=" + kv.Value), new UTF8Encoding(false));
            }
        }
    }
}
