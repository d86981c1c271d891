// Stand-in for Xamarin.Essentials.SecureStorage: the values are kept in a JSON file in the app's
// data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        private static readonly object _lock = new object();

        private static string FilePath
        {
            get
            {
                // The values lie in this file as plain text, where the real SecureStorage encrypts
                // them with the platform's keystore.
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "OpTracker2");
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "SecureStorage.json");
            }
        }

        public static Task<string> GetAsync(string key)
        {
            lock (_lock)
            {
                return Task.FromResult(Read().GetValueOrDefault(key));
            }
        }

        public static Task SetAsync(string key, string value)
        {
            lock (_lock)
            {
                var values = Read();
                // A null value is stored as is here, where the real SetAsync throws
                // ArgumentNullException for it.
                values[key] = value;
                Write(values);
            }
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            lock (_lock)
            {
                var values = Read();
                var removed = values.Remove(key);
                Write(values);
                return removed;
            }
        }

        public static void RemoveAll()
        {
            lock (_lock)
            {
                Write(new Dictionary<string, string>());
            }
        }

        private static Dictionary<string, string> Read()
        {
            var path = FilePath;
            return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
        }

        private static void Write(Dictionary<string, string> values)
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
    }
}
