namespace GALREVAN.Framework.Cache.Configs;

/// <summary>
/// Default expirations, in minutes, read from the "CacheSettings" configuration section.
/// </summary>
public class CacheSettings
{
    public int CacheAbsoluteExpiration { get; set; }
    public int CacheSlidingExpiration { get; set; }
}
