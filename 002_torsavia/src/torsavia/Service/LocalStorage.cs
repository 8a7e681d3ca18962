/*
 * Keeps string settings in memory, grouped by section and key, and mirrors them to one JSON file.
 * The constructor loads the file once. Each SetValue writes the value into memory and then
 * rewrites the whole file. The typed GetValue overloads read the stored text and parse it with a
 * converter, and a text that cannot be parsed counts as a miss. One lock covers the dictionaries
 * and the file write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Calabash.Common;
using Newtonsoft.Json;
using torsavia.Abstract;

namespace torsavia.Service
{
    /// <summary>
    /// Sections of string keys and values kept in %AppData%\torsavia\storage.json as
    /// {"section":{"key":"value"}}. Values are written and parsed with the invariant culture.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    public class LocalStorage : IChannelStorage
    {
        /// <summary>
        /// The folder is created only by SetValue, so reading works before the folder exists.
        /// </summary>
        private readonly string StoragePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "torsavia", "storage.json");
        private readonly ILogger logger;
        private readonly object locker = new object();
        private Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();

        public LocalStorage(ILoggerProvider loggerProvider)
        {
            // A missing file, a JSON literal null or a file that cannot be read leaves the storage
            // empty; the next SetValue then rewrites the file from memory alone.
            logger = loggerProvider.GetLogger(GetType().Name);
            try
            {
                if (File.Exists(StoragePath))
                {
                    var stored = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(StoragePath));
                    if (stored != null) sections = stored;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Load storage Exception:" + ex.Message);
            }
        }

        public bool GetValue(string section, string key, out string value)
        {
            value = null;
            lock (locker)
            {
                // Both lookups must hit; a missing section or key returns false with value null.
                return sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out value);
            }
        }

        public bool GetValue<T>(string section, string key, Func<string, T> converter, out T value)
        {
            value = default(T);
            // A stored text that fails to parse is logged and reported as a miss. For example,
            // "3000000000" read as int overflows, so the call returns false with value 0.
            if (!GetValue(section, key, out string text)) return false;
            try
            {
                value = converter(text);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error($"GetValue {section}/{key} Exception:" + ex.Message);
                return false;
            }
        }

        public bool GetValue(string section, string key, out bool value) => GetValue(section, key, s => bool.Parse(s), out value);
        /// <summary>
        /// The invariant culture reads "1.5" as 1.5 on every machine, which matches the way
        /// SetValue writes it.
        /// </summary>
        public bool GetValue(string section, string key, out double value) => GetValue(section, key, s => double.Parse(s, CultureInfo.InvariantCulture), out value);
        public bool GetValue(string section, string key, out float value) => GetValue(section, key, s => float.Parse(s, CultureInfo.InvariantCulture), out value);
        public bool GetValue(string section, string key, out uint value) => GetValue(section, key, s => uint.Parse(s, CultureInfo.InvariantCulture), out value);
        public bool GetValue(string section, string key, out int value) => GetValue(section, key, s => int.Parse(s, CultureInfo.InvariantCulture), out value);
        public bool GetValue(string section, string key, out DateTime value) => GetValue(section, key, s => DateTime.Parse(s, CultureInfo.InvariantCulture), out value);

        public bool SetValue<T>(string section, string key, T value)
        {
            lock (locker)
            {
                try
                {
                    if (!sections.TryGetValue(section, out var keys))
                    {
                        keys = new Dictionary<string, string>();
                        sections.Add(section, keys);
                    }
                    // Convert.ToString with the invariant culture turns true into "True" and 1.5
                    // into "1.5", and the parsers above read these back. The value is in memory
                    // from here on, so a failed write below still leaves it visible to GetValue.
                    keys[key] = Convert.ToString(value, CultureInfo.InvariantCulture);

                    Directory.CreateDirectory(Path.GetDirectoryName(StoragePath));
                    // The whole file is rewritten inside the lock, so two writers cannot
                    // interleave their output.
                    File.WriteAllText(StoragePath, JsonConvert.SerializeObject(sections, Formatting.Indented));
                    return true;
                }
                catch (Exception ex)
                {
                    logger.Error($"SetValue {section}/{key} Exception:" + ex.Message);
                    return false;
                }
            }
        }
    }
}
