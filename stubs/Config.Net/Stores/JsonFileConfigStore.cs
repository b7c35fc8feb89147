/*
 * Stand-in for Config.Net's JSON file store: keeps settings as the properties of one JSON object in
 * a file. Each write saves the file at once; a read reloads it when the file changed on disk, so
 * builders over the same file see each other's writes.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Config.Net.Stores
{
    public class JsonFileConfigStore : IConfigStore
    {
        private readonly string _path;
        // Shared, so stores over the same file never interleave a load and a save.
        private static readonly object _lock = new object();
        private JObject _json;
        private DateTime _loadedWriteTime;

        public JsonFileConfigStore(string path)
        {
            _path = Path.GetFullPath(path);
        }

        public bool CanWrite => true;

        public bool TryRead(string key, Type type, out object value)
        {
            lock (_lock)
            {
                var token = Load()[key];
                value = token == null || token.Type == JTokenType.Null ? null : token.ToObject(type);
                return token != null && token.Type != JTokenType.Null;
            }
        }

        public void Write(string key, object value)
        {
            lock (_lock)
            {
                var json = Load();
                json[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, json.ToString(Formatting.Indented));
                _loadedWriteTime = File.GetLastWriteTimeUtc(_path);
            }
        }

        private JObject Load()
        {
            var writeTime = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : DateTime.MinValue;
            if (_json == null || writeTime != _loadedWriteTime)
            {
                var text = writeTime == DateTime.MinValue ? null : File.ReadAllText(_path);
                _json = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                _loadedWriteTime = writeTime;
            }

            return _json;
        }
    }
}
