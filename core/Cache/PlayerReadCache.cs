using Microsoft.Extensions.Caching.Memory;

namespace ALDENO.Cache;

/// <summary>A shared cache of read models; concurrent callers of one key share one fetch.</summary>
public interface IPlayerReadCache
{
    Task<T> GetOrLoadAsync<T>(string key, Func<Task<T>> loader);
}

public class PlayerReadCache(IMemoryCache cache) : IPlayerReadCache
{
    /// <summary>How long a loaded value is served before the next caller loads it again.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(1);

    public async Task<T> GetOrLoadAsync<T>(string key, Func<Task<T>> loader)
    {
        var load = cache.GetOrCreate("read:" + key, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = Lifetime;
            return new Lazy<Task<T>>(loader, LazyThreadSafetyMode.ExecutionAndPublication);
        })!;
        try
        {
            return await load.Value;
        }
        catch
        {
            // A failed load is not kept, so the next caller tries again.
            cache.Remove("read:" + key);
            throw;
        }
    }
}
