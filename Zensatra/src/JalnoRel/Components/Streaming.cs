/*
 * Opens the desktop view when a spawn message carries the desktop spawn id, and holds the encoder
 * settings that other code reads through GetEncoderSettings. The settings sit in a static field
 * with built-in defaults. Every reader therefore sees the latest values applied by
 * SetEncoderSettings, whichever instance received the message.
 */
using System;

using Zensatra.Avatars;
using Zensatra.Managers;
using Zensatra.Media;
using Zensatra.Objects;
using Zensatra.Protocol.Proto;
using Zensatra.MediaLibrary.Video;

using UnityEngine;
using Vector3 = UnityEngine.Vector3;


namespace Zensatra.JalnoRel.Components
{
    /// <summary>
    /// Spawns the desktop view on request and holds the encoder settings
    /// used for streaming.
    /// </summary>
    public class Streaming : ZensatraManager<Streaming>
    {
        /// <summary>
        /// These defaults apply until a message on EncoderSettingsTopic overwrites them.
        /// </summary>
        static EncoderSettings encoderSettings = new EncoderSettings
        {
            OutputBufferSize = 16384,
            TargetFramerate = 25,
            TargetBitrate = 1000000,
            Qmin = 4,
            Qmax = 56,
            Slices = 8,
            Profile = 3,
            Keyint_min = 5,
            FramebufferCount = 2,
            ThreadCount = 1
        };

        [SerializeField]
        [Tooltip("DesktopView spawn id.")]
        private string desktopSpawnId = "desktopview";

        private const string EncoderSettingsTopic = "Set encoding settings";

        private void OnEnable()
        {
            Messaging.AddListener("Spawn object", SpawnObject);
            Messaging.AddListener(EncoderSettingsTopic, SetEncoderSettings);
        }

        private void OnDisable()
        {
            Messaging.RemoveListener("Spawn object", SpawnObject);
            Messaging.RemoveListener(EncoderSettingsTopic, SetEncoderSettings);
        }

        /// <summary>
        /// Spawn messages with any other id are ignored here.
        /// </summary>
        private void SpawnObject(string message)
        {
            Object.ObjectSpawnMessage spawnMsg = JsonUtility.FromJson<Object.ObjectSpawnMessage>(message);

            if (spawnMsg.id.Equals(desktopSpawnId))
            {
                Vector3 spawnPos = Vector3.zero;
                Quaternion spawnRot = Quaternion.identity;

                // Use the local avatar's forward vector to spawn the DesktopView.
                AvatarBodyPart bodyPart = Avatars.Avatars.TryGetLocalBodyPart(Zensatra.Protocol.Proto.Avatar.BodyPart.Head);

                if (bodyPart)
                {
                    // The view is placed half a unit in front of the head and keeps only the
                    // head's yaw, so a head at Euler (30, 90, 0) gives a rotation of (0, 90, 0).
                    // If no head part is found, the view opens at the origin with identity
                    // rotation.
                    spawnPos = bodyPart.transform.position + (bodyPart.transform.forward * 0.5f);
                    spawnRot = Quaternion.Euler(new Vector3(0, bodyPart.transform.rotation.eulerAngles.y, 0));
                }

                DesktopViewWeb.Open(spawnPos, spawnRot);

                // The tablet is hidden once the desktop view opens.
                UI.Tablet.Hide();
            }
        }

        /// <summary>
        /// Field names must match the JSON keys, because JsonUtility maps by name. Fields missing
        /// from the JSON stay at 0.
        /// </summary>
        private struct EncoderSettingsMessage
        {
            public int qualityLevel;
            public int targetFramerate;
            public int targetBitrate;
            public int threadCount;
            public int framebufferCount;
            public int outputBufferSize;
            public int qMin;
            public int qMax;
            public int slices;
            public int profiles;
            public int keyIntMin;

            public int fallbackQuality;
            public float fallbackSendInterval;
            public float fallbackReceiveInterval;
            public float fallbackWaitThreshold;
        }

        private void SetEncoderSettings(string message)
        {
            // Absent JSON fields stay at 0, so a message that leaves out a setting writes 0 into
            // the matching encoder field.
            EncoderSettingsMessage msg = JsonUtility.FromJson<EncoderSettingsMessage>(message);

            encoderSettings.OutputBufferSize = msg.outputBufferSize;
            encoderSettings.TargetFramerate = msg.targetFramerate;
            encoderSettings.TargetBitrate = msg.targetBitrate;
            encoderSettings.Qmin = msg.qMin;
            encoderSettings.Qmax = msg.qMax;
            encoderSettings.Slices = msg.slices;
            encoderSettings.Keyint_min = msg.keyIntMin;
            encoderSettings.FramebufferCount = msg.framebufferCount;
            encoderSettings.ThreadCount = msg.threadCount;

            // The four fallback values go to Dailyshare rather than into encoderSettings.
            Dailyshare.SetFallbackParameters(msg.fallbackQuality, msg.fallbackSendInterval, msg.fallbackReceiveInterval, msg.fallbackWaitThreshold);
        }

        /// <summary>
        /// Returns the shared static settings, including any values written by SetEncoderSettings.
        /// </summary>
        public static EncoderSettings GetEncoderSettings()
        {
            return encoderSettings;
        }
    }
}
