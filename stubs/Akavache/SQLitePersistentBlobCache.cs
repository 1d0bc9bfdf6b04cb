// Stand-in for Akavache's SQLitePersistentBlobCache (Akavache.Sqlite3) and its GetObject/InsertObject
// extensions (Akavache): objects are kept by key as JSON in the file the constructor names, not in SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Akavache.Sqlite3;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Akavache.Sqlite3
{
    /// <summary>
    /// Unlike Akavache's class, which is an IBlobCache, this one offers no Flush, Invalidate or key
    /// listing; GetObject and InsertObject are its only access.
    /// </summary>
    public class SQLitePersistentBlobCache : IDisposable
    {
        readonly string _path;
        readonly IScheduler _scheduler;
        readonly Dictionary<string, JToken> _objects;
        bool _disposed;

        public SQLitePersistentBlobCache(string databaseFile, IScheduler scheduler = null)
        {
            _path = Path.GetFullPath(databaseFile);
            _scheduler = scheduler ?? TaskPoolScheduler.Default;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            _objects = File.Exists(_path)
                ? JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(_path)) ?? new Dictionary<string, JToken>()
                : new Dictionary<string, JToken>();
        }

        internal IObservable<T> Get<T>(string key)
        {
            return Observable.Start(() =>
            {
                lock (_objects)
                {
                    if (_disposed) throw new ObjectDisposedException(nameof(SQLitePersistentBlobCache));
                    if (!_objects.TryGetValue(key, out JToken token))
                    {
                        throw new KeyNotFoundException("The given key '" + key + "' was not present in the cache.");
                    }
                    return token.ToObject<T>();
                }
            }, _scheduler);
        }

        internal IObservable<Unit> Insert<T>(string key, T value)
        {
            return Observable.Start(() =>
            {
                lock (_objects)
                {
                    if (_disposed) throw new ObjectDisposedException(nameof(SQLitePersistentBlobCache));
                    _objects[key] = JToken.FromObject(value);
                    File.WriteAllText(_path, JsonConvert.SerializeObject(_objects, Formatting.Indented));
                }
            }, _scheduler);
        }

        public void Dispose()
        {
            lock (_objects)
            {
                _disposed = true;
            }
        }
    }
}

namespace Akavache
{
    public static class JsonSerializationMixin
    {
        /// <summary>Ends in KeyNotFoundException when nothing is stored under the key.</summary>
        public static IObservable<T> GetObject<T>(this SQLitePersistentBlobCache cache, string key)
        {
            return cache.Get<T>(key);
        }

        /// <summary>Stores the object under the key, replacing what was there, and writes the file.</summary>
        public static IObservable<Unit> InsertObject<T>(this SQLitePersistentBlobCache cache, string key, T value)
        {
            // Akavache's InsertObject also takes an optional absolute expiration; this one has
            // none, so entries never expire.
            return cache.Insert(key, value);
        }
    }
}
