/*
 * Checks the in-memory cache registration and both cache services with xUnit. Registration tests
 * confirm the CacheSettings section is bound, that an absent section or 0 falls back to 1 minute
 * absolute and 5 minutes sliding, and that settings and ICacheService are singletons. Behaviour
 * tests, most run against both the registered service and the locking variant, cover GetOrCreate
 * loading only on a miss, concurrent misses sharing one loader run, null results not being cached,
 * expiration argument checks and the counts returned by prefix and bulk removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Cache.Configs;
using GALREVAN.Framework.Services.Cache;
using Xunit;

namespace GALREVAN.Framework.Tests;

public class CacheServiceTests
{
    /// <summary>
    /// Each call builds a new configuration and provider, so every test gets its own singleton
    /// cache and no entries leak between tests.
    /// </summary>
    private static ServiceProvider Register(Dictionary<string, string> settings)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        return new ServiceCollection().RegisterInMemoryCacheComponents(configuration).BuildServiceProvider();
    }

    // InMemoryCacheService as the registration gives it, or InMemoryCacheServiceWithLock as a caller constructs it.
    private static ICacheService Create(bool withLock)
    {
        // An empty dictionary leaves the section absent, so the settings hold the fallback values
        // 1 and 5.
        var provider = Register(new Dictionary<string, string>());
        return withLock
            ? new InMemoryCacheServiceWithLock(provider.GetRequiredService<CacheSettings>())
            : provider.GetRequiredService<ICacheService>();
    }

    [Fact]
    public void Registration_BindsSectionAndRegistersSingletons()
    {
        var provider = Register(new Dictionary<string, string>
        {
            ["CacheSettings:CacheAbsoluteExpiration"] = "30",
            ["CacheSettings:CacheSlidingExpiration"] = "10"
        });

        var settings = provider.GetRequiredService<CacheSettings>();
        Assert.Equal(30, settings.CacheAbsoluteExpiration);
        Assert.Equal(10, settings.CacheSlidingExpiration);
        // Getting the same instance on a second resolve shows CacheSettings is registered as a
        // singleton.
        Assert.Same(settings, provider.GetRequiredService<CacheSettings>());
        Assert.IsType<InMemoryCacheService>(provider.GetRequiredService<ICacheService>());
        Assert.Same(provider.GetRequiredService<ICacheService>(), provider.GetRequiredService<ICacheService>());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("0")]
    public void Registration_AbsentSectionOrZeroFallsBack(string? value)
    {
        var config = new Dictionary<string, string>();
        // With null the section is absent; with "0" both values are present but zero, and either
        // way the fallback applies.
        if (value != null)
        {
            config["CacheSettings:CacheAbsoluteExpiration"] = value;
            config["CacheSettings:CacheSlidingExpiration"] = value;
        }

        var settings = Register(config).GetRequiredService<CacheSettings>();
        Assert.Equal(1, settings.CacheAbsoluteExpiration);
        Assert.Equal(5, settings.CacheSlidingExpiration);
    }

    [Fact]
    public async Task GetOrCreate_RunsLoaderOnMissOnly()
    {
        var cache = Create(withLock: false);
        var runs = 0;
        // The result embeds the run number, so a second loader run would return value2 instead of
        // value1.
        Func<Task<string>> load = () => Task.FromResult($"value{++runs}");

        Assert.Equal("value1", await cache.GetOrCreate("key", load));
        Assert.Equal("value1", await cache.GetOrCreate("key", load));
        // The inline loader here does not touch runs, so runs stays at 1; this overload takes 5
        // minutes sliding and 60 absolute.
        Assert.Equal("other1", await cache.GetOrCreate("other", () => Task.FromResult("other1"), 5, 60));
        Assert.Equal("other1", await cache.Get<string>("other"));
        Assert.Equal(1, runs);
    }

    [Fact]
    public async Task GetOrCreateWithLock_ConcurrentMissesRunLoaderOnce()
    {
        var cache = new InMemoryCacheServiceWithLock(new CacheSettings());
        var runs = 0;
        async Task<string> Load()
        {
            Interlocked.Increment(ref runs);
            // The delay keeps the first loader in flight while the other callers arrive, so a
            // count of 1 shows they waited on the key's lock instead of loading again.
            await Task.Delay(50);
            return "value";
        }

        var results = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => Task.Run(() => cache.GetOrCreate("key", Load))));

        Assert.All(results, result => Assert.Equal("value", result));
        Assert.Equal(1, runs);

        // No key lock is kept once no caller holds or waits for it.
        await cache.Get<string>("missing");
        // Reads the private _locks field by reflection, so renaming that field breaks this test.
        var locks = typeof(InMemoryCacheServiceWithLock).GetField("_locks", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        Assert.Empty((System.Collections.IEnumerable)locks.GetValue(cache)!);
    }

    [Fact]
    public async Task GetOrCreateWithLock_NullResultIsNotStored()
    {
        var cache = new InMemoryCacheServiceWithLock(new CacheSettings());
        var runs = 0;
        // Each call returns null and counts a run; a run count of 2 after two calls shows the null
        // was never stored.
        Func<Task<string?>> load = () => { runs++; return Task.FromResult<string?>(null); };

        Assert.Null(await cache.GetOrCreate("key", load));
        Assert.Null(await cache.GetOrCreate("key", load));
        Assert.Equal(2, runs);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SetGetRemove(bool withLock)
    {
        var cache = Create(withLock);

        await cache.Set("plain", 1);
        await cache.Set("expiring", 2, 5, 60);
        Assert.Equal(1, await cache.Get<int>("plain"));
        Assert.Equal(2, await cache.Get<int>("expiring"));

        await cache.Remove("plain");
        // Reading as int? makes a missing entry come back as null rather than 0.
        Assert.Null(await cache.Get<int?>("plain"));
        Assert.Equal(2, await cache.Get<int>("expiring"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Set_ZeroMinutesThrows(bool withLock)
    {
        var cache = Create(withLock);

        // A zero sliding value and a zero absolute value are each rejected on their own.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => cache.Set("key", 1, 0, 60));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => cache.Set("key", 1, 5, 0));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RemoveByPrefix_RemovesMatchesAndLeavesOthers(bool withLock)
    {
        var cache = Create(withLock);
        await cache.Set("user:1", "a");
        await cache.Set("user:2", "b");
        await cache.Set("order:1", "c");

        // Both user: keys count; order:1 has a different prefix and stays.
        Assert.Equal(2, await cache.RemoveByPrefixAsync("user:"));
        Assert.Null(await cache.Get<string>("user:1"));
        Assert.Null(await cache.Get<string>("user:2"));
        Assert.Equal("c", await cache.Get<string>("order:1"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RemoveAll_RemovesGivenKeysOrEverything(bool withLock)
    {
        var cache = Create(withLock);
        await cache.Set("a", "1");
        await cache.Set("b", "2");
        await cache.Set("c", "3");

        // Every given key is counted, present or not.
        Assert.Equal(2, await cache.RemoveAllAsync(new[] { "a", "missing" }));
        Assert.Null(await cache.Get<string>("a"));
        Assert.Equal("2", await cache.Get<string>("b"));

        // Only b and c remain, so removing everything reports 2.
        Assert.Equal(2, await cache.RemoveAllAsync());
        Assert.Null(await cache.Get<string>("b"));
        Assert.Null(await cache.Get<string>("c"));
    }
}
