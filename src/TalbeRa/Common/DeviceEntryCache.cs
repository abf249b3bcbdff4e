using Microsoft.Extensions.Caching.Memory;
using System;

namespace TalbeRa.Common
{
	/// <summary>
	/// Cache of all retrieved keys of any device
	/// </summary>
    internal class DeviceEntryCache
    {
		/// <summary>
		/// Default Cache options
		/// </summary>
		private static readonly MemoryCacheOptions DefaultMemoryCacheOptions = new MemoryCacheOptions
        {
            SizeLimit = 16
        };

        /// <summary>
        /// The MemoryCache is owned by this instance and is never disposed here.
        /// </summary>
        private readonly MemoryCache _cache;

        private static MemoryCacheEntryOptions GetDefaultMemoryCacheEntryOptions()
        {
            // With SizeLimit 16 and Size 1, at most 16 entries are kept by default. Once the limit
            // is reached, further Set calls are not stored.
            return new MemoryCacheEntryOptions
            {
                Size = 1,
                Priority = CacheItemPriority.Normal
            };
        }

        private static string GetCachedId(string deviceId, string entryId)
        {
            // The key joins the two ids with a dot, led by the device id's length, so ids that
            // themselves contain dots, such as "a.b"+"c" and "a"+"b.c", keep apart.
            return deviceId.Length + ":" + deviceId + "." + entryId;
        }
		
		/// <summary>
		/// Cache constructor
		/// </summary>
		public DeviceEntryCache(MemoryCacheOptions options = null)
        {
            _cache = new MemoryCache(options ?? DefaultMemoryCacheOptions);
        }
		
		/// <summary>
		/// Add a key from a device to the cache
		/// </summary>
		public bool TryAdd(string deviceId, string entryId, DeviceEntry entry)
        {
            bool rv = false;
            try
            {
                if (entry == null)
                    throw new ArgumentNullException(nameof(entry));
                // An empty device or entry id is not an error: nothing is stored and the method
                // returns false.
                if (!string.IsNullOrEmpty(deviceId) && !string.IsNullOrEmpty(entryId))
                {
                    // Set returns the value passed in even when the full cache did not keep it,
                    // so the entry is looked up again.
                    string cachedId = GetCachedId(deviceId, entryId);
                    rv = _cache.Set(cachedId, entry, GetDefaultMemoryCacheEntryOptions()) == entry && _cache.TryGetValue(cachedId, out _);
                }
            }
            catch (Exception exc)
            {
                _logger.Debug("Failed to add DeviceEntry to cache: [{0}:{1}]: {2}: {3}", deviceId, entryId, exc.Message, exc.StackTrace);
                return false;
            }
            return rv;
        }
		
		/// <summary>
		/// Trying to get a key from a device from the cache 
		/// </summary>
        public DeviceEntry TryGet(string deviceId, string entryId)
        {
            DeviceEntry rv = null;
            try
            {
                // With an empty id the cache is not consulted and null is returned.
                if (!string.IsNullOrEmpty(deviceId) && !string.IsNullOrEmpty(entryId) && !_cache.TryGetValue(GetCachedId(deviceId, entryId), out rv))
                {
                    rv = null;
                }
            }
            catch (Exception exc)
            {
                _logger.Debug("Failed to get DeviceEntry from cache: [{0}:{1}]: {2}: {3}", deviceId, entryId, exc.Message, exc.StackTrace);
                return null;
            }
            return rv;
        }

		/// <summary>
		/// Clear cache
		/// </summary>
		public void TryClear()
        {
            try
            {
                _cache.Clear();
            }
            catch (Exception exc)
            {
                _logger.Debug("Failed to clear cache: {0}: {1}", exc.Message, exc.StackTrace);
                return;
            }
        }

		/// <summary>
		/// Logger for cache object
		/// </summary>
		private static readonly Logger _logger = LogManager.GetLog();
    }
}
