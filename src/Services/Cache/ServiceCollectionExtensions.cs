/*
 * Binds cache settings from the "CacheSettings" configuration section, fills missing or zero
 * values with defaults, and registers them and an in-memory cache service as singletons.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Cache.Configs;

namespace GALREVAN.Framework.Services.Cache;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection RegisterInMemoryCacheComponents(this IServiceCollection services,
        IConfiguration configuration)
    {
        CacheSettings cacheSettings =
            configuration.GetSection("CacheSettings").Get<CacheSettings>();
        // The binder returns null when the section is absent, so both defaults apply.
        if (cacheSettings == null)
        {
            cacheSettings = new CacheSettings
            {
                CacheAbsoluteExpiration = 1,
                CacheSlidingExpiration = 5
            };
        }

        // Each zero is replaced on its own, so a section setting only CacheSlidingExpiration to 10
        // yields 1 and 10.
        if (cacheSettings.CacheAbsoluteExpiration == 0)
            cacheSettings.CacheAbsoluteExpiration = 1;
        if (cacheSettings.CacheSlidingExpiration == 0)
            cacheSettings.CacheSlidingExpiration = 5;
        // This one instance is handed to every consumer.
        services.AddSingleton(typeof(CacheSettings), cacheSettings);
        services.AddSingleton<ICacheService, InMemoryCacheService>();
        return services;
    }
}
