using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Framework.Cache;

/// <summary>
/// An in-memory cache. Expiry values are minutes; sliding renews on each read, and absolute caps
/// lifetime regardless of reads.
/// </summary>
public interface ICacheService
{
    Task<TItem> GetOrCreate<TItem>(string key, Func<Task<TItem>> createEntry);
    Task<TItem> GetOrCreate<TItem>(string key, Func<Task<TItem>> createEntry, int cacheSlidingExpiration, int cacheAbsoluteExpiration);
    Task<TItem?> Get<TItem>(string key);
    Task Set<TItem>(string key, TItem cacheEntry);
    Task Set<TItem>(string key, TItem cacheEntry, int cacheSlidingExpiration, int cacheAbsoluteExpiration);
    Task Remove(string key);
    Task<int> RemoveByPrefixAsync(string prefix);

    // Without keys, every current entry is removed.
    Task<int> RemoveAllAsync(IEnumerable<string>? keys = default);
}
