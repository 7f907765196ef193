/*
 * Keeps process-wide, in-memory lookup data keyed by strings, where keys are built from the
 * prefixes in LocalCacheName. Every member of LocalCache is static and works on one shared
 * MemoryCache. GetAndSetAsync is the load-on-miss path: it returns a cached value or runs the
 * caller's loader, stores the result and writes log entries. Initial and Shutdown only set or
 * clear _instance, and the cache exists whether or not they are called.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using QXLib;
using System;
using System.Threading.Tasks;

namespace MeldeTec
{
    public static class LocalCacheName
    {
        // LocalCacheName
        public const string GLFormat = "GLFormat";
        public const string GLFormatSub = "GLFormatSub";
        public const string GLChartOfAccounts = "GLChartOfAccounts";
        public const string CompanyProfile = "CompanyProfile";
        public const string AP = "AP";
        public const string AR = "AR";
        public const string BankAccountCode = "BankAccountCode";
        public const string GLAccGroupItem = "GLAccGroupItem";
        public const string AccountPeriod = "Period";
        /// <summary>
        /// Joins a prefix and a code with a colon, so BuildCacheName(LocalCacheName.AP, "V001")
        /// gives "AP:V001".
        /// </summary>
        public static string BuildCacheName(string prefix, string code) => prefix + ":" + code;
    }
    public class LocalCache
    {

        private static readonly object _lockObject = new object();

        /// <summary>
        /// Created when the type is first used and shared by every static member, so entries live
        /// for the whole process unless they expire or are cleared.
        /// </summary>
        private static readonly IMemoryCache _cache = new MemoryCache(new MemoryCacheOptions());

        private static LocalCache _instance;


        public static void Initial()
        {
            // The lock makes concurrent first calls create only one instance.
            lock (_lockObject)
            {
                if (_instance == null)
                {
                    _instance = new LocalCache();
                }
            }
        }

        /// <summary>
        /// Set a value with optional absolute expiration
        /// </summary>
        public static void Set(string key, object value, TimeSpan? absoluteExpirationRelativeToNow = null)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            if (absoluteExpirationRelativeToNow.HasValue)
            {
                _cache.Set(key, value, absoluteExpirationRelativeToNow.Value);
            }
            else
            {
                // Without an explicit expiry, entries get 36500 days, so in practice they stay
                // until removed or cleared.
                _cache.Set(key, value, TimeSpan.FromDays(36500));
            }
        }

        /// <summary>
        /// Try to get a value
        /// </summary>
        public static bool TryGetValue<T>(string key, out T value)
        {
            ArgumentNullException.ThrowIfNull(key, nameof(key));
            return _cache.TryGetValue(key, out value);
        }

        /// <summary>
        /// Remove a value from cache
        /// </summary>
        public static void Remove(string key)
        {
            ArgumentNullException.ThrowIfNull(key, nameof(key));
            _cache.Remove(key);
        }

        /// <summary>
        /// Check if key exists
        /// </summary>
        public static bool ContainsKey(string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            return _cache.TryGetValue(key, out _);
        }
        /// <summary>
        /// check and load the cached data
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <returns></returns>
        public static async Task<T> GetAndSetAsync<T>(string key, Func<Task<T>> updateAction = null, TimeSpan? absoluteExpirationRelativeToNow = null)
        {
            ArgumentNullException.ThrowIfNull(_cache, nameof(_cache));
            ArgumentNullException.ThrowIfNull(key, nameof(key));

            // A missing entry and an entry stored as null are both treated as a miss. Nothing
            // serialises this path, so two callers that miss together each run updateAction, and
            // the later Set replaces the earlier value.
            if (_cache.TryGetValue<T>(key, out var data) == false || data == null)
            {
                if (updateAction != null)
                {
                    // The loader's result is stored even if it is null, with the same 36500-day
                    // default as Set.
                    data = await updateAction.Invoke();
                    if (absoluteExpirationRelativeToNow.HasValue)
                    {
                        _cache.Set(key, data, absoluteExpirationRelativeToNow.Value);
                    }
                    else
                    {
                        _cache.Set(key, data, TimeSpan.FromDays(36500));
                    }
                }
                // Reads the entry back so the caller gets what is actually cached. With no
                // updateAction, a miss returns default(T) and writes the log line.
                if (_cache.TryGetValue<T>(key, out data) == false)
                {
                    await QXLog.AddLogAsync("Cache still not found for key: " + key + " after refresh.");
                }
                return data;
            }

            await QXLog.AddLogAsync("Cache hit for key: " + key);
            // Re-reads the entry after the hit was logged, so an entry that expired in between
            // comes back as default.
            if (_cache.TryGetValue(key, out data) == false)
            {
                await QXLog.AddLogAsync("Cache still not found for key: " + key + " after refresh.");
            }
            return data;
        }




        /// <summary>
        /// Clear all cached values
        /// </summary>
        public static void Clear()
        {
            lock (_lockObject)
            {
                if (_cache is MemoryCache memoryCache)
                {
                    // Compact(1.0) asks MemoryCache to evict 100 percent of its entries.
                    memoryCache.Compact(1.0);
                }
            }
        }

        /// <summary>
        /// Shutdown the cache and release resources
        /// </summary>
        public static void Shutdown()
        {
            lock (_lockObject)
            {
                if (_instance != null)
                {
                    // Only the instance reference is dropped; cached entries stay until Clear,
                    // Remove or expiry.
                    _instance = null;
                }
            }
        }
    }
}
