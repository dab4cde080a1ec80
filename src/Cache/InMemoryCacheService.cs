/*
 * Keeps values in a MemoryCache that each instance creates for itself, keyed by string, behind
 * async-shaped methods that finish synchronously apart from awaiting the caller's factory. Typed
 * reads treat any absent or differently typed value as a miss. Bulk removal reads the cache's
 * non-public EntriesCollection through reflection to list stored keys, then removes them one by
 * one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using GALREVAN.Framework.Cache.Configs;

namespace GALREVAN.Framework.Cache;

public class InMemoryCacheService : ICacheService
{
    private readonly IMemoryCache _cache;
    private readonly CacheSettings _cacheSettings;
    private readonly ConcurrentDictionary<object, SemaphoreSlim> _locks = new();

    public InMemoryCacheService(CacheSettings cacheSettings)
    {
        // Entries live only in this instance's own cache and are not shared with any other cache.
        _cache = new MemoryCache(new MemoryCacheOptions());
        _cacheSettings = cacheSettings;
    }

    public async Task<TItem> GetOrCreate<TItem>(string key, Func<Task<TItem>> createEntry)
    {
        // A stored value whose type is not TItem counts as a miss, so the factory runs and its
        // result replaces that entry.
        if (_cache.TryGetValue(key, out TItem? cacheEntry))
        {
            return cacheEntry!;
        }

        cacheEntry = await createEntry();
        _cache.Set(key, cacheEntry);
        return cacheEntry!;

    }

    public async Task<TItem> GetOrCreate<TItem>(string key, Func<Task<TItem>> createEntry, int cacheSlidingExpiration, int cacheAbsoluteExpiration)
    {
        if (_cache.TryGetValue(key, out TItem? cacheEntry))
        {
            return cacheEntry!;
        }

        cacheEntry = await createEntry();
        // Both values are minutes: with 5 and 60 the entry drops after 5 idle minutes or 60
        // minutes after storing, whichever comes first; zero or negative values make these setters
        // throw after the factory has already run.
        _cache.Set(key, cacheEntry, new MemoryCacheEntryOptions
        {
            SlidingExpiration = TimeSpan.FromMinutes(cacheSlidingExpiration),
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(cacheAbsoluteExpiration)
        });
        return cacheEntry!;
    }

    public Task<TItem?> Get<TItem>(string key)
    {
        if (_cache.TryGetValue(key, out TItem? cacheEntry))
        {
            return Task.FromResult(cacheEntry);
        }

        // For value types a miss and a stored default, such as 0, return the same result.
        return Task.FromResult<TItem?>(default);
    }

    public Task Set<TItem>(string key, TItem cacheEntry)
    {
        _cache.Set(key, cacheEntry);

        return Task.CompletedTask;
    }

    public Task Set<TItem>(string key, TItem cacheEntry, int cacheSlidingExpiration, int cacheAbsoluteExpiration)
    {
        _cache.Set(key, cacheEntry, new MemoryCacheEntryOptions
        {
            SlidingExpiration = TimeSpan.FromMinutes(cacheSlidingExpiration),
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(cacheAbsoluteExpiration)
        });
        return Task.CompletedTask;
    }

    public Task Remove(string key)
    {
        _cache.Remove(key);
        return Task.CompletedTask;
    }

    public Task<int> RemoveByPrefixAsync(string prefix)
    {
        // Each item in the collection is read by reflection for its Key property, which is turned
        // into text before the prefix test.
        var cacheEntries = _cache.GetType().GetProperty("EntriesCollection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(_cache);
        List<string> keysToRemove = new List<string>();

        foreach (var cacheItem in (dynamic)cacheEntries)
        {
            if (cacheItem.GetType().GetProperty("Key").GetValue(cacheItem, null).ToString().StartsWith(prefix))
            {
                keysToRemove.Add(cacheItem.GetType().GetProperty("Key").GetValue(cacheItem, null).ToString());
            }
        }

        // Keys are gathered first and removed afterwards, so the cache is not changed while its
        // entries are enumerated.
        foreach (string key in keysToRemove)
        {
            _cache.Remove(key);
        }
        return Task.FromResult(keysToRemove.Count);
    }

    public Task<int> RemoveAllAsync(IEnumerable<string>? keys = default)
    {
        // Without explicit keys, every key currently stored is listed and removed.
        var allKeys = keys ?? GetAllKeys();

        foreach (var key in allKeys)
        {
            _cache.Remove(key);
        }
        // The result counts the keys supplied or listed, whether or not each was still present.
        return Task.FromResult(allKeys.Count());
    }
    private IEnumerable<string> GetAllKeys()
    {
        var cacheEntries = _cache.GetType().GetProperty("EntriesCollection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(_cache);
        List<string> allKeys = new List<string>();

        foreach (var cacheItem in (dynamic)cacheEntries)
        {
            allKeys.Add(cacheItem.GetType().GetProperty("Key").GetValue(cacheItem, null).ToString());
        }
        return allKeys;
    }
}
