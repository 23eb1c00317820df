using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Abstractions;

namespace ALDENO.API.Controllers
{
    /// <summary>
    /// Data for the public sitemap. Served from a 30-minute server cache;
    /// clients and proxies may cache the response for 30 minutes as well.
    /// </summary>
    [Route("sitemap")]
    [ApiController]
    [Authorize]
    public class SitemapController: AldenoControllerBase
    {
        private readonly ISitemapRepository _sitemapRepository;
        private readonly IMemoryCache _cache;

        /// <summary>
        /// Shared by the server cache and the ResponseCache header, so both expire on the same
        /// 30-minute window.
        /// </summary>
        private const int CacheSeconds = 1800;
        private const string CacheKey = "Sitemap";

        public SitemapController(ISitemapRepository _sitemapRepository, IMemoryCache _cache)
        {
            this._sitemapRepository = _sitemapRepository;
            this._cache = _cache;
        }

        /// <summary>
        /// Returns the sitemap data. 30-min server cache. Public.
        /// </summary>
        [HttpGet(Name = "GetSitemap")]
        [AllowAnonymous]
        [ResponseCache(Duration = CacheSeconds, Location = ResponseCacheLocation.Any)]
        [ProducesResponseType(typeof(SitemapResponse), 200)]
        public async Task<SitemapResponse> GetSitemap()
        {
            // Key is fixed, so every caller gets the same entry; the first request after expiry
            // rebuilds it and the rest are served from memory for up to 1800 seconds.
            var response = await _cache.GetOrCreateAsync(CacheKey, async entry =>
            {
                entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(CacheSeconds);

                // Not tied to the request's cancellation, so one client aborting cannot fail a
                // build whose result other requests will share.
                var sitemap = await _sitemapRepository.GetSitemapAsync(CancellationToken.None);
                return SitemapResponse.From(sitemap);
            });
            // The factory always returns a value, so a null here would mean a null was stored
            // under the key.
            return response!;
        }
    }
}
