/*
 * Wraps a private MemoryCache so that callers of the same key are serialized by a per-key
 * SemaphoreSlim, letting GetOrCreate run its factory once while concurrent callers wait and then
 * read the stored value. GetLock and ReleaseLock must be called in pairs around every locked
 * operation. Each call to GetLock adds one to the key's user count, and ReleaseLock takes it back
 * off. Removal and key listing bypass the semaphores, and the key listing reads the cache's
 * non-public EntriesCollection through reflection.
 */
using Microsoft.Extensions.Caching.Memory;
using GALREVAN.Framework.Cache.Configs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GALREVAN.Framework.Cache;

public class InMemoryCacheServiceWithLock : ICacheService
{
    private readonly IMemoryCache _cache;
    private readonly CacheSettings _cacheSettings;

    /// <summary>
    /// One semaphore per key, created on first use and shared by every method that locks that key.
    /// Users counts the callers holding or waiting on it; the last one to release removes it.
    /// </summary>
    private readonly Dictionary<object, (SemaphoreSlim Semaphore, int Users)> _locks = new();

    public InMemoryCacheServiceWithLock(CacheSettings cacheSettings)
    {
        // The MemoryCache is created here rather than injected, so entries live only in this
        // instance and are not shared with other instances.
        _cache = new MemoryCache(new MemoryCacheOptions());
        _cacheSettings = cacheSettings;
    }

    private SemaphoreSlim GetLock(object key)
    {
        lock (_locks)
        {
            // Two callers on key "a": the first stores (sem, 1), and the second finds it and
            // stores (sem, 2). The first release leaves (sem, 1), and the second release removes
            // the entry.
            var (semaphore, users) = _locks.TryGetValue(key, out var entry) ? entry : (new SemaphoreSlim(1, 1), 0);
            _locks[key] = (semaphore, users + 1);
            return semaphore;
        }
    }

    private void ReleaseLock(object key)
    {
        lock (_locks)
        {
            var (semaphore, users) = _locks[key];
            // The semaphore is released before the entry is dropped, and both happen under the
            // dictionary lock. Because of this, a caller in GetLock either joins the existing
            // semaphore or creates a fresh one, never a removed one.
            semaphore.Release();
            if (users == 1)
            {
                _locks.Remove(key);
            }
            else
            {
                _locks[key] = (semaphore, users - 1);
            }
        }
    }

    public async Task<TItem> GetOrCreate<TItem>(string key, Func<Task<TItem>> createEntry)
    {
        // This lock-free fast path returns a cached non-null value without touching the semaphore
        // dictionary.
        if (_cache.TryGetValue(key, out TItem? result) && result != null)
        {
            return result;
        }

        var myLock = GetLock(key);
        await myLock.WaitAsync();

        try
        {
            // The cache is checked again after the wait because a caller that held the lock may
            // have just stored the value.
            if (_cache.TryGetValue(key, out result) && result != null)
            {
                return result;
            }

            result = await createEntry();
            // A null result is returned but never cached, so the next call runs the factory again.
            if (result == null)
            {
                return default;
            }

            _cache.Set(key, result);


            return result;
        }
        finally
        {
            ReleaseLock(key);
        }
    }

    public async Task<TItem> GetOrCreate<TItem>(string key, Func<Task<TItem>> createEntry, int cacheSlidingExpiration, int cacheAbsoluteExpiration)
    {
        if (_cache.TryGetValue(key, out TItem? result) && result != null)
        {
            return result;
        }

        var myLock = GetLock(key);
        await myLock.WaitAsync();

        try
        {
            if (_cache.TryGetValue(key, out result) && result != null)
            {
                return result;
            }

            result = await createEntry();
            if (result == null)
            {
                return default;
            }

            // Both values are minutes. For example, 5 and 60 evict the entry after 5 minutes
            // without access, or 60 minutes after it is set, whichever comes first.
            _cache.Set(key, result, new MemoryCacheEntryOptions()
            {
                SlidingExpiration = TimeSpan.FromMinutes(cacheSlidingExpiration),
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(cacheAbsoluteExpiration)
            });


            return result;
        }
        finally
        {
            ReleaseLock(key);
        }
    }

    public async Task<TItem?> Get<TItem>(string key)
    {
        // Get also takes the key's semaphore, so it waits for a GetOrCreate or Set in progress on
        // the same key before reading.
        var myLock = GetLock(key);
        await myLock.WaitAsync();

        try
        {
            // A missing key and a key whose stored value does not convert to TItem both give
            // default.
            if (_cache.TryGetValue(key, out TItem? result))
            {
                return result;
            }
            return default;
        }
        finally
        {
            ReleaseLock(key);
        }
    }

    public async Task Set<TItem>(string key, TItem cacheEntry)
    {
        var myLock = GetLock(key);
        await myLock.WaitAsync();

        try
        {
            _cache.Set(key, cacheEntry);
        }
        finally
        {
            ReleaseLock(key);
        }
    }

    public async Task Set<TItem>(string key, TItem cacheEntry, int cacheSlidingExpiration, int cacheAbsoluteExpiration)
    {
        var myLock = GetLock(key);
        await myLock.WaitAsync();

        try
        {
            _cache.Set(key, cacheEntry, new MemoryCacheEntryOptions()
            {
                SlidingExpiration = TimeSpan.FromMinutes(cacheSlidingExpiration),
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(cacheAbsoluteExpiration)
            });
        }
        finally
        {
            ReleaseLock(key);
        }
    }

    /// <summary>
    /// The entry is removed without taking the key's semaphore, so it does not wait for a locked
    /// operation on that key.
    /// </summary>
    public Task Remove(string key)
    {
        _cache.Remove(key);
        return Task.CompletedTask;
    }

    public Task<int> RemoveByPrefixAsync(string prefix)
    {
        // The cache's entries are reached through the non-public instance property
        // EntriesCollection, and each entry's Key is read by reflection.
        var entriesCollectionProperty = _cache.GetType().GetProperty(
            "EntriesCollection",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance
            );

        var entriesCollection = entriesCollectionProperty.GetValue(_cache);

        // Matching keys are gathered first and removed in a second loop, so the entry collection
        // is not changed while it is being enumerated.
        var cacheItemsToRemove = new List<string>();

        foreach (var cacheItem in (System.Collections.IEnumerable)entriesCollection)
        {
            if (cacheItem.GetType().GetProperty("Key").GetValue(cacheItem, null).ToString().StartsWith(prefix))
            {
                cacheItemsToRemove.Add(cacheItem.GetType().GetProperty("Key").GetValue(cacheItem, null).ToString());
            }
        }

        foreach (var cacheItemKey in cacheItemsToRemove)
        {
            _cache.Remove(cacheItemKey);
        }

        return Task.FromResult(cacheItemsToRemove.Count);
    }

    public Task<int> RemoveAllAsync(IEnumerable<string>? keys = null)
    {
        var allKeys = keys ?? GetAllKeys();

        foreach (var key in allKeys)
        {
            _cache.Remove(key);
        }

        // The count is the number of keys enumerated, so supplied keys that were not cached are
        // still counted.
        return Task.FromResult(allKeys.Count());
    }

    private IEnumerable<string> GetAllKeys()
    {
        var entriesCollectionProperty = _cache.GetType().GetProperty(
            "EntriesCollection",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance
            );

        var entriesCollection = entriesCollectionProperty.GetValue(_cache);
        var cacheItems = new List<string>();

        foreach (var cacheItem in (System.Collections.IEnumerable)entriesCollection)
        {
            // Keys are turned into strings with ToString, so non-string keys come back in their
            // text form.
            cacheItems.Add(cacheItem.GetType().GetProperty("Key").GetValue(cacheItem, null).ToString());
        }

        return cacheItems;
    }
}
