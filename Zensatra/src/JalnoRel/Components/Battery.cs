/*
 * Reports the device battery state as a "Battery status" message, sent on each init-data request
 * and every updateInterval seconds from Update. SendUpdate turns Unity's SystemInfo values into
 * present, charging and level values. BatteryMessage writes them by hand as JSON in the form
 * {topic, args:{present, charging, chargeLevel}} and returns the text.
 */
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Zensatra.JalnoRel.Components {
    public class Battery : MonoBehaviour {
        private static readonly string BatteryUpdateTopic = "Battery status";

        [SerializeField, Tooltip("How often (in seconds) the battery status should be sent to web. 0 = disable.")]
        private float updateInterval = 30.0f;

        /// <summary>
        /// Starts at 0, so the first periodic send happens once Time.time passes updateInterval,
        /// after about 30 s with the default. Init-data sends do not reset it.
        /// </summary>
        private float lastUpdate;

        private void OnEnable() {
            Messaging.InitDataRequest += OnInitDataRequest;
        }

        private void OnDisable() {
            Messaging.InitDataRequest -= OnInitDataRequest;
        }

        private void OnInitDataRequest() {
            SendUpdate(SystemInfo.batteryStatus, SystemInfo.batteryLevel);
        }

        private void Update() {
            // An interval of zero or less turns off periodic sends, but init-data sends still
            // happen.
            if (updateInterval > 0.0f && lastUpdate + updateInterval < Time.time) {
                SendUpdate(SystemInfo.batteryStatus, SystemInfo.batteryLevel);
                lastUpdate = Time.time;
            }
        }

        /// <summary>
        /// The battery counts as present only when its status is known and its level is above -1,
        /// the value Unity reports when the level is unavailable. Only BatteryStatus.Charging
        /// counts as charging, so Full reports false.
        /// </summary>
        private static void SendUpdate(BatteryStatus status, float level) {
            Messaging.Send(BatteryMessage(
                BatteryUpdateTopic,
                status != BatteryStatus.Unknown && level > -1.0f,
                status == BatteryStatus.Charging,
                level
            ));
        }

        /// <summary>
        /// Returns the finished JSON text, so Messaging.Send receives a string here instead of a
        /// Message object.
        /// </summary>
        private static string BatteryMessage(string topic, bool isPresent, bool isCharging, float level) {
            using (var stringWriter = new StringWriter()) {
                using (var writer = new JsonTextWriter(stringWriter)) {
                    writer.WriteStartObject();
                    writer.WritePropertyName("topic");
                    writer.WriteValue(topic);
                    writer.WritePropertyName("args");
                    writer.WriteStartObject();
                    writer.WritePropertyName("present");
                    writer.WriteValue(isPresent);
                    writer.WritePropertyName("charging");
                    writer.WriteValue(isCharging);
                    writer.WritePropertyName("chargeLevel");
                    writer.WriteValue(level);
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                    return stringWriter.ToString();
                }
            }
        }
    }
}
