/*
 * Keeps serialized cache strings in memory, keyed by integer instance id, and answers get, set and
 * clear requests that arrive on Messaging topics while the component is enabled. Each handler
 * deserializes a JSON CacheMessage, parses instanceId to an int, acts on the dictionary, then
 * replies on the matching response topic. The reply echoes the original instanceId string. Entries
 * live only as long as this component instance.
 */
using System.Collections.Generic;

using Zensatra.JalnoRel.Components;

using Newtonsoft.Json;

using UnityEngine;

namespace Zensatra.JalnoRel.Components
{
	// https://www.apollographql.com/docs/react/caching/cache-persistence/#persistently-stored-caches
	// https://github.com/apollographql/apollo-feature-requests/issues/165
	public class ApolloCachePersist : MonoBehaviour
	{
		/// <summary>
		/// Serves as both the request and the response payload. instanceId travels as text and is
		/// parsed only to form the dictionary key; serializedCache is stored and returned exactly
		/// as given.
		/// </summary>
		struct CacheMessage
		{
			public string instanceId;
			public string serializedCache;
		}

		const string GetCacheTopic = "ApolloCachePersist.GetCache";
		const string ClearCacheTopic = "ApolloCachePersist.ClearCache";
		const string SetCacheTopic = "ApolloCachePersist.SetCache";

		const string GetCacheResponseTopic = "ApolloCachePersist.GetCacheResponse";
		const string ClearCacheResponseTopic = "ApolloCachePersist.ClearCacheResponse";
		const string SetCacheResponseTopic = "ApolloCachePersist.SetCacheResponse";

		/// <summary>
		/// Disabling the component removes its listeners but keeps these entries, so a later enable
		/// serves the same caches again.
		/// </summary>
		Dictionary<int, string> cacheInstances = new Dictionary<int, string>();

		private void OnEnable()
		{
			// The same method delegates are removed in OnDisable, so a disabled component stops
			// answering requests.
			Messaging.AddListener(GetCacheTopic, GetCache);
			Messaging.AddListener(ClearCacheTopic, ClearCache);
			Messaging.AddListener(SetCacheTopic, SetCache);
		}

		private void OnDisable()
		{
			Messaging.RemoveListener(GetCacheTopic, GetCache);
			Messaging.RemoveListener(ClearCacheTopic, ClearCache);
			Messaging.RemoveListener(SetCacheTopic, SetCache);
		}

		void GetCache(string message)
		{
			CacheMessage argMessage = JsonConvert.DeserializeObject<CacheMessage>(message);
			string cache = null;

			// When no entry exists, TryGetValue leaves cache null, so the response carries a null
			// serializedCache. int.Parse throws on a non-numeric id, and then no response is sent.
			cacheInstances.TryGetValue(int.Parse(argMessage.instanceId), out cache);

			Messaging.Send<CacheMessage>(new Message<CacheMessage>
			{
				topic = GetCacheResponseTopic,
				args = new CacheMessage{ instanceId = argMessage.instanceId, serializedCache = cache }
			});
		}

		void ClearCache(string message)
		{
			CacheMessage argMessage = JsonConvert.DeserializeObject<CacheMessage>(message);

			int instanceKey = int.Parse(argMessage.instanceId);
			if (cacheInstances.ContainsKey(instanceKey))
			{
				cacheInstances.Remove(instanceKey);
			}

			Messaging.Send<CacheMessage>(new Message<CacheMessage>
			{
				topic = ClearCacheResponseTopic,
				args = new CacheMessage { instanceId = argMessage.instanceId, serializedCache = null }
			});
		}

		void SetCache(string message)
		{
			CacheMessage argMessage = JsonConvert.DeserializeObject<CacheMessage>(message);

			int instanceKey = int.Parse(argMessage.instanceId);
			// Setting twice overwrites. For example, a second set for id 7 replaces the earlier
			// string, and the reply echoes the newly stored value.
			if (cacheInstances.ContainsKey(instanceKey))
			{
				cacheInstances[instanceKey] = argMessage.serializedCache;
			}else
			{
				cacheInstances.Add(instanceKey, argMessage.serializedCache);
			}

			Messaging.Send<CacheMessage>(new Message<CacheMessage>
			{
				topic = SetCacheResponseTopic,
				args = new CacheMessage { instanceId = argMessage.instanceId, serializedCache = argMessage.serializedCache }
			});
		}
	}
}
