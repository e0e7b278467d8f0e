/*
 * Keeps values of any type as JSON strings in a key/value table, with an optional memory cache in
 * front. Writes and removals update the table and the cache entry named "keyvalue." plus the key;
 * reads try the cache first and fill it from the table on a miss.
 */
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using System.Linq;

namespace IxlaVo.AspNetCore.Services.KeyValue
{
    public class KeyValueRepo : IKeyValueRepo
    {
        readonly KeyValueDbContext _db;
        readonly IMemoryCache _cache;

        /// <summary>
        /// The cache may be null, in which case every cache step is skipped and each read goes to
        /// the database.
        /// </summary>
        public KeyValueRepo(KeyValueDbContext db, IMemoryCache cache = null)
        {
            _db = db;
            _cache = cache;
        }

        public void AddOrUpdate<T>(string key, T value)
        {
            var e = _db.KeyValues.FirstOrDefault(x => x.Key == key);
            if (e == null)
            {
                e = new KeyValue { Key = key, Value = JsonConvert.SerializeObject(value) };
                _db.Add(e);
            }
            else
            {
                e.Value = JsonConvert.SerializeObject(value);
                _db.Update(e);
            }
            if (_cache != null)
            {
                // Caches the JSON text rather than the object, so each cache hit in GetValue
                // deserializes a fresh T.
                _cache.Set("keyvalue." + key, e.Value);
            }
            _db.SaveChanges();
        }

        public IQueryable<KeyValue> GetAll()
        {
            // Returns the table query unexecuted and without using the cache.
            return _db.KeyValues;
        }

        public T GetValue<T>(string key)
        {
            string json;
            if (_cache == null || !_cache.TryGetValue("keyvalue." + key, out json))
            {
                var e = _db.KeyValues.FirstOrDefault(x => x.Key == key);
                // A missing key returns default(T), such as null or 0, and is not cached, so the
                // next call queries the table again.
                if (e != null)
                {
                    if (_cache != null)
                    {
                        _cache.Set("keyvalue." + key, e.Value);
                    }
                    json = e.Value;
                }
                else
                    return default(T);
            }
            return JsonConvert.DeserializeObject<T>(json);
        }

        public void Remove(string key)
        {
            var e = _db.KeyValues.FirstOrDefault(x => x.Key == key);
            if (e != null)
            {
                _db.Remove(e);
                _db.SaveChanges();
                if (_cache != null)
                {
                    _cache.Remove("keyvalue." + key);
                }
            }
        }
    }
}
