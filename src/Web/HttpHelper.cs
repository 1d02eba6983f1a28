/*
 * Looks up a named property value of a media item; Property returns that value HTML-encoded for
 * use in views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Cache;
using CymeVan.Core;
using CymeVan.TeltaVioApi.Model;

namespace CymeVan.Web {
	public static class HttpHelper {
		public const int MicroCacheTimeoutInSeconds = 10;

		public static string PropertyValue(ContentReference contentReference, string mediaPropertyName) {
			if (contentReference != null && contentReference != ContentReference.EmptyReference) {
				// The key holds only the content ID, so one cache entry, with a 10-second sliding
				// expiry, serves every property name of that media.
				string key = $"TeltaVioMediaPropertyCache_{contentReference.ID}";
				var cachedMediaPropertyValue= CacheManager.Get(key) as List<KeyValuePair<string, string>>;
				if (cachedMediaPropertyValue == null) {
					cachedMediaPropertyValue = MediaManager.GetPropertyValueList(contentReference, out var media).ToList();
					// The list is cached only when media was found; otherwise it is rebuilt on
					// every call. Stored property data is appended after the MediaManager list.
					if(media!=null) {
						var loadedMediaProperties = media.GetPropertyDataCollection().Select(p => new KeyValuePair<string, string>(p.SystemName, p.Value)).ToList();
						cachedMediaPropertyValue.AddRange(loadedMediaProperties);
						CacheManager.Insert(key, cachedMediaPropertyValue, new CacheEvictionPolicy(new TimeSpan(0,0,MicroCacheTimeoutInSeconds), CacheTimeoutType.Sliding));
					}
				}
				var filteredResult = cachedMediaPropertyValue.Where(p => p.Key == mediaPropertyName);
				if (filteredResult.Any()) {
					// The first match wins, so on a duplicate key the MediaManager value is
					// returned instead of the stored one. A null value or no match yields an empty
					// string.
					return filteredResult.First().Value ?? string.Empty;
				}
			}

			return string.Empty;
		}

		public static IHtmlString Property(ContentReference contentReference, string mediaPropertyName) {
			return new HtmlString(HttpUtility.HtmlEncode(PropertyValue(contentReference, mediaPropertyName)));
		}
	}
}
