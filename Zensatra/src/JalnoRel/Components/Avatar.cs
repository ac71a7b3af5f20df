/*
 * Connects avatar-editor messages to the local avatar. The avatar configuration is a JSON string
 * kept in a field and mirrored to PlayerPrefs under "AvatarConfig". When neither holds one, it is
 * taken from the local avatar's first model data entry if that avatar uses a Blueprint model.
 * Handlers deserialize payloads with Newtonsoft.Json and apply them to the local avatar. A full
 * config becomes a Blueprint whose type is the config's ConfigVersion, colour and asset mutations
 * go to Avatars, and a respawn builds a new avatar from the stored config. The static SetConfig
 * and GetConfig reach the most recently awakened instance.
 */
using System;
using Zensatra.Avatars;
using Zensatra.Managers;
using Zensatra.UI;
using Newtonsoft.Json;
using UnityEngine;
using AvatarFactory = Zensatra.Avatars.AvatarFactory;

namespace Zensatra.JalnoRel.Components {
    public class Avatar : MonoBehaviour {
        private static Avatar instance;
        /// <summary>
        /// In-memory copy of the config. When it is empty, the Config getter reads PlayerPrefs
        /// again.
        /// </summary>
        private string config;

        private const string avatarConfigKey = "AvatarConfig";

        private const string OpenAvatarAppTopic = "Open avatar app";
        private const string CloseAvatarAppTopic = "Close avatar app";

        private const string SetAvatarTopic = "Set avatar";
        private const string UpdateAvatarColorTopic = "Update avatar color";
        private const string SetAvatarFeatureTopic = "Set avatar feature";
        private const string RespawnAvatarTopic = "Respawn avatar";
        private const string SetNicknameTopic = "Set nickname";

        /// <summary>
        /// Looks in the field, then in PlayerPrefs, then in the local Blueprint avatar, and writes
        /// a value found on the avatar back to PlayerPrefs. It can still return empty or null when
        /// no source has a config.
        /// </summary>
        private string Config {
            get {
                if (string.IsNullOrEmpty(config)) {
                    config = PlayerPrefs.GetString(avatarConfigKey);
                }

                if (string.IsNullOrEmpty(config) &&
                    Avatars.Avatars.Local && Avatars.Avatars.Local.ModelType == Protocol.Proto.Avatar.ModelType.Blueprint &&
                    Avatars.Avatars.Local.ModelData != null) {
                    config = Avatars.Avatars.Local.ModelData[0];
                    PlayerPrefs.SetString(avatarConfigKey, config);
                }

                return config;
            }
            // Every set also writes to PlayerPrefs, so a later empty field is reloaded from there.
            set {
                config = value;
                PlayerPrefs.SetString(avatarConfigKey, config);
            }
        }

        private void Awake() {
            instance = this;
        }

        private void OnEnable() {
            Messaging.AddListener(OpenAvatarAppTopic, OpenAvatarApp);
            Messaging.AddListener(SetAvatarTopic, SetAvatar);
            Messaging.AddListener(UpdateAvatarColorTopic, UpdateAvatarColor);
            Messaging.AddListener(SetAvatarFeatureTopic, UpdateAvatarAsset);
            Messaging.AddListener(RespawnAvatarTopic, RespawnAvatar);
            Messaging.AddListener(SetNicknameTopic, SetNickname);
        }

        private void OnDisable() {
            Messaging.RemoveListener(OpenAvatarAppTopic, OpenAvatarApp);
            Messaging.RemoveListener(SetAvatarTopic, SetAvatar);
            Messaging.RemoveListener(UpdateAvatarColorTopic, UpdateAvatarColor);
            Messaging.RemoveListener(SetAvatarFeatureTopic, UpdateAvatarAsset);
            Messaging.RemoveListener(RespawnAvatarTopic, RespawnAvatar);
            Messaging.RemoveListener(SetNicknameTopic, SetNickname);
        }

        /// <summary>
        /// Sends "Avatar config init" with the stored config parsed into an AvatarConfiguration.
        /// </summary>
        private void OpenAvatarApp(string data) {
            Messaging.Send(new Message<AvatarConfiguration> {
                topic = "Avatar config init",
                args = JsonConvert.DeserializeObject<AvatarConfiguration>(Config)
            });
        }

        /// <summary>
        /// Stores the raw JSON first, then wraps it as a Blueprint and sets the local model to a
        /// one-element list holding the serialized blueprint.
        /// </summary>
        private void SetAvatar(string data) {
            Config = data;
            AvatarFactory.Blueprint blueprint = ConvertToBlueprint(data);
            Avatars.Avatars.Local.SetModel(Protocol.Proto.Avatar.ModelType.Blueprint, new System.Collections.Generic.List<string>() {
                JsonConvert.SerializeObject(blueprint)
            });
        }

        /// <summary>
        /// A missing or empty value restores the default nickname instead of setting a blank one.
        /// </summary>
        private void SetNickname(string data) {
            var nickname = JsonConvert.DeserializeObject<StringMessage>(data).value;
            if (string.IsNullOrEmpty(nickname)) {
                AvatarIdentityUI.SetDefaultNickname();
            }
            else {
                AvatarIdentityUI.UpdateAvatarNickname(nickname);
            }
        }

        private void UpdateAvatarColor(string data) {
            AvatarFactory.ColorMutation mutation = JsonConvert.DeserializeObject<AvatarFactory.ColorMutation>(data);
            Avatars.Avatars.SetLocalColor(mutation);
        }

        private void UpdateAvatarAsset(string data) {
            AvatarFactory.AssetMutation mutation = JsonConvert.DeserializeObject<AvatarFactory.AssetMutation>(data);
            Avatars.Avatars.SetLocalAsset(mutation);
        }

        /// <summary>
        /// Does not read data. The new avatar is created under the Avatars manager's transform; on
        /// success it becomes the local avatar, and on failure the error is only logged.
        /// </summary>
        private void RespawnAvatar(string data) {
            AvatarFactory.Instantiate(ConvertToBlueprint(Config), ZensatraManager<Avatars.Avatars>.Instance.transform, (avatar) => {
                    Avatars.Avatars.SetLocal(avatar);
                }, (error) => {
                    Debug.LogError($"Avatar::RespawnAvatar: Failed to set avatar, error: {error}");
                });
        }

        /// <summary>
        /// Parses the config only to read ConfigVersion, which is cast to BlueprintType, so
        /// ConfigVersion 2 gives (BlueprintType)2. Data keeps the raw string, not the parsed
        /// object.
        /// </summary>
        private static AvatarFactory.Blueprint ConvertToBlueprint(string rawConfigString) {
            var config = JsonConvert.DeserializeObject<AvatarConfiguration>(rawConfigString);

            var blueprint = new AvatarFactory.Blueprint {
                Type = (AvatarFactory.BlueprintType)config.ConfigVersion,
                Data = rawConfigString
            };
            return blueprint;
        }

        /// <summary>
        /// Does nothing when there is no instance, and GetConfig returns null in that case.
        /// </summary>
        public static void SetConfig(string data) {
            if (instance) {
                instance.Config = data;
            }
        }

        public static string GetConfig() {
            if (instance) {
                return instance.Config;
            }

            return null;
        }
    }
}
