/*
 * Keeps string key-value pairs in memory and mirrors them to a JSON file in a given directory. The
 * constructor loads the file once, every Set rewrites the whole file, and Get reads only memory.
 * One lock guards loading, writing and reading.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace CyneDex.Utils
{
    public class LocalKeyValueStorage
    {
        private const string LocalKeyValueFile = "minerva-device-util.json";
        private Dictionary<string, string> _inMemoryKeyValuePairs;

        private readonly object _lock = new object();
        private readonly string _absoluteDirectoryPath;

        public LocalKeyValueStorage(string absoluteDirectoryPath)
        {
            _absoluteDirectoryPath = absoluteDirectoryPath;

            // Loading happens here, so the directory, the file and the dictionary all exist before
            // any Set or Get.
            LoadStorage();
        }

        private void LoadStorage()
        {
            lock (_lock)
            {
                var directoryInfo = new DirectoryInfo(_absoluteDirectoryPath);
                if (!directoryInfo.Exists)
                {
                    directoryInfo.Create();
                }

                var absoluteFilePath = Path.Combine(directoryInfo.FullName, LocalKeyValueFile);
                if (!File.Exists(absoluteFilePath))
                {
                    // An empty file is created so the read below always finds one; empty text
                    // deserializes to null, which is replaced by an empty dictionary.
                    File.CreateText(absoluteFilePath).Dispose();
                }

                using var stream = new FileStream(absoluteFilePath, FileMode.Open, FileAccess.Read);
                using var streamReader = new StreamReader(stream);

                string text = streamReader.ReadToEnd();
                _inMemoryKeyValuePairs =
                    JsonConvert.DeserializeObject<Dictionary<string, string>>(text) ??
                    new Dictionary<string, string>();
            }
        }

        public void Set(string key, string value)
        {
            lock (_lock)
            {
                // Memory is updated before the write, so if writing throws, the value stays in
                // memory but not on disk.
                _inMemoryKeyValuePairs[key] = value;

                var directoryInfo = new DirectoryInfo(_absoluteDirectoryPath);
                var absoluteFilePath = Path.Combine(directoryInfo.FullName, LocalKeyValueFile);

                using StreamWriter file = File.CreateText(absoluteFilePath);
                // The whole dictionary is serialized, replacing the file's previous contents.
                file.Write(JsonConvert.SerializeObject(_inMemoryKeyValuePairs));
            }
        }

        public string Get(string key)
        {
            lock (_lock)
            {
                if (_inMemoryKeyValuePairs.ContainsKey(key))
                {
                    return _inMemoryKeyValuePairs[key];
                }

                // A missing key returns null.
                return default;
            }
        }
    }
}
