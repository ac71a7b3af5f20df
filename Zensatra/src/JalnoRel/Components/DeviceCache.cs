/*
 * Keeps small settings on the device in PlayerPrefs and returns them when Messaging raises
 * InitDataRequest. SetDeviceCachedSetting stores each value's raw JSON under its key with
 * KeyPrefix prepended. It also records that key in a JSON list stored under DeviceCacheKeysKey,
 * because PlayerPrefs cannot list its own keys. OnInitDataRequest walks that list, strips the
 * prefix and sends one JSON message whose args object maps each key to its stored raw value.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Text;

namespace Zensatra.JalnoRel.Components
{
    public class DeviceCache : MonoBehaviour
    {
        const string DeviceCacheKeysKey = "DeviceCacheKeys";
        const string KeyPrefix = "__FROM_JALNOREL:";

        const string SetDeviceCachedSettingTopic = "Set device cached setting";
        const string DeviceCacheTopic = "Device cached settings";

        [System.Serializable]
        struct DeviceCachedSettingMessage
        {
            public string key;
            /// <summary>
            /// JRaw keeps the value's JSON text unparsed, so numbers, strings, arrays and objects
            /// are stored exactly as they were sent.
            /// </summary>
            public JRaw value;
        }

        void OnEnable()
        {
            Messaging.InitDataRequest += OnInitDataRequest;
            Messaging.AddListener(SetDeviceCachedSettingTopic, SetDeviceCachedSetting);
        }

        void OnDisable()
        {
            Messaging.InitDataRequest -= OnInitDataRequest;
            Messaging.RemoveListener(SetDeviceCachedSettingTopic, SetDeviceCachedSetting);
        }

        List<string> GetDeviceCacheKeys()
        {
            // A missing or empty index yields a new empty list rather than null.
            string keys = PlayerPrefs.GetString(DeviceCacheKeysKey, null);
            if (!string.IsNullOrEmpty(keys))
                return JsonConvert.DeserializeObject<List<string>>(keys);
            return new();
        }

        void SetDeviceCacheKeys(List<string> keys)
        {
            PlayerPrefs.SetString(DeviceCacheKeysKey, JsonConvert.SerializeObject(keys));
        }

        void OnInitDataRequest()
        {
            var deviceCache = new Dictionary<string, string>();
            GetDeviceCacheKeys().ForEach(key =>
            {
                // Only prefixed keys are gathered; every key added by SetDeviceCachedSetting
                // carries the prefix.
                if (key.StartsWith(KeyPrefix))
                {
                    string value = PlayerPrefs.GetString(key, null);
                    deviceCache.Add(key, value);
                }
            });

            StringBuilder sb = new();
            JsonWriter writer = new JsonTextWriter(new StringWriter(sb))
            {
                Formatting = Formatting.None,
            };

            writer.WriteStartObject();
            writer.WritePropertyName("topic");
            writer.WriteValue(DeviceCacheTopic);

            writer.WritePropertyName("args");
            writer.WriteStartObject();
            foreach (KeyValuePair<string, string> entry in deviceCache)
            {
                string key = entry.Key.Substring(KeyPrefix.Length);
                writer.WritePropertyName(key);
                // WriteRawValue inserts the stored text as JSON without quoting it; for example,
                // key volume stored as 0.5 appears in args as "volume":0.5.
                writer.WriteRawValue(entry.Value);
            }
            writer.WriteEndObject();
            writer.WriteEndObject();

            Messaging.Send(sb.ToString());
        }

        void SetDeviceCachedSetting(string msg)
        {
            DeviceCachedSettingMessage m = JsonConvert.DeserializeObject<DeviceCachedSettingMessage>(msg);
            if (string.IsNullOrEmpty(m.key)) // Prevents exception when PlayerPrefs saves key as null
            {
                Debug.LogError($"DeviceCache::SetDeviceCachedSetting: Trying to set cached setting with empty key!");
                return;
            }

            // Traced: {"key":"volume","value":0.5} stores the text 0.5 under KeyPrefix followed by
            // volume.
            string keyWithPrefix = KeyPrefix + m.key;
            PlayerPrefs.SetString(keyWithPrefix, m.value.ToString());

            List<string> keys = GetDeviceCacheKeys();
            // A key already in the index is not added again, which keeps deviceCache.Add free of
            // duplicate keys. The stored value is still overwritten.
            if (!keys.Any(key => key.Equals(keyWithPrefix)))
                keys.Add(keyWithPrefix);
            SetDeviceCacheKeys(keys);
        }
    }
}
