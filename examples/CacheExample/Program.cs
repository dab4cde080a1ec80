/*
 * Builds a service provider from command-line configuration with the in-memory cache
 * registrations, then prints the bound expiration settings and exercises the cache: a repeated
 * GetOrCreate on one key, Set with and without explicit expirations, Get, and removal first by
 * prefix and then of everything left.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Cache.Configs;
using GALREVAN.Framework.Services.Cache;

// Settings come from the command line, e.g. CacheSettings:CacheAbsoluteExpiration=30
var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
var provider = new ServiceCollection()
    .RegisterInMemoryCacheComponents(configuration)
    .BuildServiceProvider();

var settings = provider.GetRequiredService<CacheSettings>();
var cache = provider.GetRequiredService<ICacheService>();
Console.WriteLine($"Absolute expiration: {settings.CacheAbsoluteExpiration} min, sliding expiration: {settings.CacheSlidingExpiration} min");

var loads = 0;
// The loader counts its runs, so the second GetOrCreate line reports 1 when the first call's value
// was reused instead of loading again.
Func<Task<string>> load = () => Task.FromResult($"report #{++loads}");
Console.WriteLine($"GetOrCreate: {await cache.GetOrCreate("report:daily", load)}");
Console.WriteLine($"GetOrCreate: {await cache.GetOrCreate("report:daily", load)} (loader ran {loads} time(s))");

await cache.Set("report:weekly", "weekly totals", settings.CacheSlidingExpiration, settings.CacheAbsoluteExpiration);
await cache.Set("user:42", "Ada");
Console.WriteLine($"Get user:42: {await cache.Get<string>("user:42")}");

Console.WriteLine($"RemoveByPrefixAsync(\"report:\"): {await cache.RemoveByPrefixAsync("report:")} removed");
Console.WriteLine($"RemoveAllAsync(): {await cache.RemoveAllAsync()} removed");
