/*
 * Builds avatars from protocol model data and later applies asset and color changes to them. The
 * static entry points forward to the singleton instance, which picks a path by ModelType. Asset
 * bundle data is downloaded by a coroutine that shares one download among all callers asking for
 * the same URL. Blueprint data is JSON handed to the AvatarTemplate registered for its
 * BlueprintType. Every avatar built here records its model type and data through SetModel.
 * UpdateColor and UpdateAsset later read the blueprint back from ModelData[0], rewrite it, and
 * then change the live AvatarRuntimeUtil state to match.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Zensatra.Avatars.Behaviours;
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using HighlightPlus;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.XR.Interaction.Toolkit;
using Object = UnityEngine.Object;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Avatars
{
    [AllowImplicitInstantiation]
    public class AvatarFactory : ZensatraManager<AvatarFactory>
    {
        /// <summary>
        /// Inspector-filled pairs of BlueprintType and template. Lookups take the first entry whose
        /// type matches, so a duplicate type entry after the first is never used.
        /// </summary>
        [SerializeField] private List<BlueprintTemplate> templates = new List<BlueprintTemplate>();

        /// <summary>
        /// Pending bundle downloads keyed by URL, each holding the combined success and failure
        /// delegates of every caller waiting on that URL. An entry exists only while its download
        /// coroutine is running.
        /// </summary>
        private static Dictionary<string, (Action<Avatar>, Action)> bundleRequests =
            new Dictionary<string, (Action<Avatar>, Action)>();

        /// <summary>
        /// Static, so the preset asset is loaded once and shared by every factory instance.
        /// </summary>
        private static DefaultAvatars defaultAvatars = null;

        protected override void Awake() {
            //Ensure ZensatraManager::Awake sets instance to this.
            base.Awake();

            //Load default avatars
            if (defaultAvatars == null) {
                // The 'as' cast leaves the field null if the resource is missing or is not a
                // DefaultAvatars asset, and the next Awake then tries the load again.
                defaultAvatars = Resources.Load("Avatars/Configurator/DefaultAvatars") as DefaultAvatars;
            }
        }

        /// <summary>
        /// Dispatches on model type. Unknown types are reported through onError and nothing is
        /// instantiated.
        /// </summary>
        public void InstantiateInternal(Zensatra.Protocol.Proto.Avatar.ModelType type, IList<string> data, Transform parent,
            Action<Avatar> onSuccess, Action<string> onError) {
            switch (type) {
                case Zensatra.Protocol.Proto.Avatar.ModelType.Assetbundle:
                    InstantiateAssetBundle(data, parent, onSuccess, onError);
                    break;
                case Zensatra.Protocol.Proto.Avatar.ModelType.Blueprint:
                    InstantiateBlueprint(data, parent, onSuccess, onError);
                    break;
                default:
                    onError?.Invoke($"Unrecognized ModelType {type}!");
                    break;
            }
        }

        private void InstantiateAssetBundle(IList<string> data, Transform parent,
            Action<Avatar> onSuccess, Action<string> onError) {
            // Asset bundle data must be exactly two non-empty strings: data[0] is the prefab name
            // and data[1] is the bundle URL, as passed to LoadPrefab.
            if (data.Count != 2 || string.IsNullOrEmpty(data[0]) ||
                string.IsNullOrEmpty(data[1])) {
                onError?.Invoke("Malformed model data. Cannot instantiate avatar!");
                return;
            }

            // The prefab is instantiated inside the success callback, which LoadPrefab runs before
            // it unloads the bundle. The same data list is stored on the avatar so it can be
            // rebuilt later.
            StartCoroutine(LoadPrefab(data[0], data[1], (prefab) => {
                Avatar a = Instantiate(prefab, parent);
                a.SetModel(Zensatra.Protocol.Proto.Avatar.ModelType.Assetbundle, data);
                onSuccess?.Invoke(a);
            }, () => { onError?.Invoke($"Failed to load prefab, see previous log output for detailed error."); }));
        }

        private void InstantiateBlueprint(IList<string> data, Transform parent,
            Action<Avatar> onSuccess, Action<string> onError) {
            // Blueprint data must be a single non-empty string holding a serialized Blueprint.
            if (data.Count != 1 || string.IsNullOrEmpty(data[0])) {
                onError?.Invoke("Malformed model data. Cannot instantiate avatar!");
                return;
            }

            var blueprint = JsonConvert.DeserializeObject<Blueprint>(data[0]);
            // Type None is the enum's zero value, so JSON that omits the Type field also ends up
            // here.
            if (blueprint.Type == BlueprintType.None) {
                onError?.Invoke($"Malformed blueprint type, cannot instantiate avatar!");
                return;
            }

            InstantiateBlueprint(blueprint, parent, onSuccess, onError);
        }

        private void InstantiateBlueprint(Blueprint blueprint, Transform parent,
            Action<Avatar> onSuccess, Action<string> onError) {
            // FirstOrDefault on a struct list gives a default BlueprintTemplate when nothing
            // matches, so its Template is null and the check below reports the error.
            AvatarTemplate t = templates.FirstOrDefault(bt => bt.Type == blueprint.Type).Template;

            if (t == null) {
                onError?.Invoke($"Template not found for blueprint type {blueprint.Type}!");
                return;
            }

            // The template reports its own failures through the callback and returns no avatar in
            // that case.
            Avatar a = t.Instantiate(blueprint.Data, parent, (error) => { onError?.Invoke(error); });

            // Unity's bool conversion of the object is false both for null and for an object that
            // has been destroyed.
            if (a) {
                // The blueprint is re-serialized and stored, so ModelData[0] always holds
                // Blueprint JSON for the later UpdateColor and UpdateAsset calls.
                a.SetModel(Zensatra.Protocol.Proto.Avatar.ModelType.Blueprint, new List<string>() {JsonConvert.SerializeObject(blueprint)});
                onSuccess?.Invoke(a);
            }
        }

        private void InstantiateDefaultBlueprint(Transform parent, Action<Avatar> onSuccess,
            Action<string> onError) {
            //Instantiate a random preset blueprint
            int count = defaultAvatars.DefaultPresets.Length;
            // The integer overload of Random.Range excludes its upper bound, so the index falls
            // between 0 and count - 1.
            int rand = UnityEngine.Random.Range(0, count);
            Blueprint blueprint = defaultAvatars.DefaultPresets[rand].AsBlueprint();

            InstantiateBlueprint(blueprint, parent, onSuccess, onError);
        }

        /// <summary>
        /// Adds a single configurator asset to an avatar that already exists, using the template
        /// that matches the blueprint's type. The template's LODs are refreshed only when
        /// instantiation reports success.
        /// </summary>
        private void InstantiateBlueprintAsset(Blueprint blueprint, AvatarRuntimeUtil runtimeData, AssetMutation data,
            Action<string> onError) {
            AvatarTemplate t = templates.FirstOrDefault(bt => bt.Type == blueprint.Type).Template;

            if (t == null) {
                onError?.Invoke($"Template not found for blueprint type {blueprint.Type}!");
                return;
            }

            // The asset is looked up by its type and asset name in the template's asset list.
            AvatarConfiguratorAsset asset = t.AssetList.TryGetAsset(data.Type, data.AssetName);
            if (asset == null) {
                onError?.Invoke($"Asset {data.AssetName} not found in template!");
                return;
            }

            bool succeeded = t.InstantiateAvatarAsset(asset, runtimeData, data.VariantName,
                (error) => { onError?.Invoke(error); });

            if (succeeded) {
                t.UpdateLODs(runtimeData);
            }
        }

        /*
         * Loads an Avatar prefab from a given asset bundle
         * @name name of the Avatar prefab to load
         * @url url of the asset bundle
         *
         * If multiple requests are made for the same URL,
         * the callbacks of further requests will be added to the existing request.
         */
        private static IEnumerator LoadPrefab(string name, string url, Action<Avatar> onSuccess,
            Action onError) {
            // A URL already being downloaded gets the new callbacks merged into its entry, and no
            // second download is started.
            if (bundleRequests.TryGetValue(url, out var requests)) {
                //Request already pending, add to requests
                requests.Item1 += onSuccess;
                requests.Item2 += onError;
                // The tuple is a value type, so the combined delegates must be written back into
                // the dictionary for the running download to see them.
                bundleRequests[url] = requests;
            }
            else {
                //Create request and start it
                bundleRequests.Add(url, (onSuccess, onError));

                string error = null;
                byte[] bytes = Array.Empty<byte>();

                var request = UnityWebRequest.Get(url);
                // The coroutine suspends here. Callers that arrive during the download join the
                // entry through the branch above.
                yield return request.SendWebRequest();

                AssetBundle bundle = null;
                if (request.result != UnityWebRequest.Result.Success) {
                    error = $"Avatars::LoadPrefab: Downloading bundle failed. URL: {url}";
                }
                else {
                    bytes = request.downloadHandler.data;

                    // The bundle is built from the downloaded bytes in memory. It is not written
                    // to a file first.
                    bundle = AssetBundle.LoadFromMemory(bytes);
                }

                // Callbacks are read again after the download so that callers added while it ran
                // are included. A missing entry ends the coroutine without calling anyone.
                if (!bundleRequests.TryGetValue(url, out requests)) {
                    Debug.LogError($"Avatars::LoadPrefab: Failed to get pending requests for {url}");
                    yield break;
                }

                // On a download failure every waiting caller receives the failure callback, and
                // the URL is freed so a later request starts a fresh download.
                if (error != null) {
                    Debug.LogError(
                        $"Avatars::LoadPrefab: Error requesting AssetBundle for prefab {name} from {url}, error {error}");
                    requests.Item2?.Invoke();
                    bundleRequests.Remove(url);
                    yield break;
                }

                //Try retrieving the prefab
                AssetBundleRequest asset = bundle?.LoadAssetAsync<GameObject>(name);
                // If the bundle is null, asset is null as well, and yielding null simply resumes
                // on the next frame.
                yield return asset;
                // The loaded object must be a GameObject that carries an Avatar component,
                // otherwise the request counts as failed.
                var prefab = asset?.asset as GameObject;
                Avatar avatar = null;

                if (prefab != null) {
                    avatar = prefab.GetComponent<Avatar>();
                }

                // Callbacks are read once more, because more callers may have joined during the
                // asynchronous asset load.
                if (!bundleRequests.TryGetValue(url, out requests)) {
                    Debug.LogError($"Avatars::LoadPrefab: Failed to get requests for {url}");
                    yield break;
                }

                if (avatar == null) {
                    Debug.LogError($"Avatars::LoadPrefab: Failed to load prefab {name} from url {url}");
                    requests.Item2?.Invoke();
                }
                else {
                    // All waiting callers receive the same prefab Avatar. Each caller's own
                    // callback decides what to do with it, for example instantiating a copy.
                    requests.Item1?.Invoke(avatar);
                }

                // Unload(false) releases the bundle but keeps the objects already loaded from it,
                // so prefab copies made in the callbacks stay intact.
                bundle?.Unload(false);

                // Removing the entry last lets the next request for this URL download the bundle
                // again.
                bundleRequests.Remove(url);
            }
        }

        /// <summary>
        /// Replaces or adds one color in the avatar's stored blueprint, then applies it to the live
        /// runtime state. Only blueprint avatars are supported.
        /// </summary>
        public static void UpdateColor(Avatar avatar, ColorMutation data) {
            if (avatar.ModelType != Zensatra.Protocol.Proto.Avatar.ModelType.Blueprint) {
                Debug.LogError($"AvatarFactory::UpdateColor: Avatar model is not a blueprint!");
                return;
            }

            // ModelData[0] is expected to hold Blueprint JSON whose Data field is an
            // AvatarConfiguration JSON.
            var blueprint = JsonConvert.DeserializeObject<Blueprint>(avatar.ModelData[0]);
            var config = JsonConvert.DeserializeObject<AvatarConfiguration>(blueprint.Data);

            //Update blueprint data
            var newColors = config.Colors.Where(c => c.Id != data.Id).ToList();
            // Any existing entry with the same Id has already been filtered out, so the updated
            // color ends up last and appears once.
            newColors.Add(new AvatarConfiguration.AvatarConfigColor() {
                Priority = data.Priority,
                Id = data.Id,
                DisplayName = data.DisplayName,
                ColorValue = data.ColorValue,
                CurrentSelection = data.CurrentSelection
            });

            config.Colors = newColors.ToArray();
            blueprint.Data = JsonConvert.SerializeObject(config);
            // Two levels of serialization: the configuration goes into Blueprint.Data, and the
            // blueprint goes into the model data.
            string modelData = JsonConvert.SerializeObject(blueprint);

            //Store updated blueprint data on the avatar
            avatar.ModelData.Clear();
            avatar.ModelData.Add(modelData);

            //Update avatar (runtime util is the master for this)
            var runtimeData = avatar.GetComponent<AvatarRuntimeUtil>();

            if (runtimeData == null) {
                Debug.LogError($"Avatar::UpdateAsset: AvatarRuntimeUtil not found!");
                return;
            }

            // The return value is ignored. If parsing fails, color keeps its default value of (0,
            // 0, 0, 0).
            ColorUtility.TryParseHtmlString(data.ColorValue, out var color);

            //Runtime store
            if (runtimeData.Colors.ContainsKey(data.Id)) {
                // A known color Id updates the stored value and also repaints every material
                // currently bound to it. An unknown Id is only stored, and no material changes.
                runtimeData.Colors[data.Id] = color;

                //If color is currently in use, update material as well
                foreach (var keyVal in runtimeData.Assets) {
                    var asset = keyVal.Value;
                    // For each asset, slot becomes the index of the first MaterialInfo entry that
                    // binds this color Id. For example, with MaterialInfo [ {skin}, {hair} ] and
                    // Id "hair", slot is 1.
                    bool found = false;
                    var binding = new AvatarRuntimeUtil.AssetMaterialColorBinding();

                    int slot = 0;
                    foreach (var matInfo in asset.MaterialInfo) {
                        foreach (var colorBinding in matInfo.Colors) {
                            if (colorBinding.Id.Equals(data.Id)) {
                                found = true;
                                binding = colorBinding;
                            }
                        }

                        // The search stops at the first matching material entry, so slot is not
                        // advanced past it.
                        if (found) break;
                        slot++;
                    }

                    if (found) {
                        foreach (var bodyPart in asset.BodyParts) {
                            // The MaterialInfo index is used as the material index in each body
                            // part's Materials array, so the two arrays must line up slot by slot.
                            var colMat = bodyPart.Materials[slot];

                            // An empty property name writes Material.color. Otherwise the named
                            // shader color property is set.
                            if (String.IsNullOrEmpty(binding.PropertyName)) {
                                colMat.color = color;
                            }
                            else {
                                colMat.SetColor(binding.PropertyName, color);
                            }
                        }
                    }
                }
            }
            else {
                runtimeData.Colors.Add(data.Id, color);
            }
        }

        private static void RefreshVisibility(Avatar avatar) {
            // Walks every BodyPart enum value and re-sends that part's current
            // VisilibityBehaviour.Visible flag as a Visibility event. Any assets newly added to
            // the avatar then take on the existing visibility.
            Array.ForEach((Zensatra.Protocol.Proto.Avatar.BodyPart[]) Enum.GetValues(typeof(Zensatra.Protocol.Proto.Avatar.BodyPart)), b => {
                bool value = avatar.TryGetBodyPart(b).GetComponent<VisilibityBehaviour>().Visible;
                avatar.SetEvent(Zensatra.Protocol.Proto.Avatar.EventType.Visibility, b, new Zensatra.Protocol.Proto.Avatar.Event() {
                    Visibility = new Zensatra.Protocol.Proto.Avatar.VisibilityEvent() {
                        Visible = value
                    }
                }, true, true);
            });
        }

        /// <summary>
        /// Swaps the asset of one type on a blueprint avatar. It updates the stored blueprint,
        /// destroys the old asset's renderers, and then adds the new asset unless the name is
        /// "none".
        /// </summary>
        public static void UpdateAsset(Avatar avatar, AssetMutation data) {
            if (avatar.ModelType != Zensatra.Protocol.Proto.Avatar.ModelType.Blueprint) {
                Debug.LogError($"Avatar::UpdateAsset: Avatar model is not a blueprint!");
                return;
            }

            var blueprint = JsonConvert.DeserializeObject<Blueprint>(avatar.ModelData[0]);
            var config = JsonConvert.DeserializeObject<AvatarConfiguration>(blueprint.Data);

            // Keeps the assets of every other type, including entries with a null Type, and then
            // appends the new entry. A "none" name is therefore stored in the blueprint too.
            var newAssets = config.Assets.Where(a => a.Type == null || !a.Type.Equals(data.Type)).ToList();
            newAssets.Add(new AvatarConfiguration.AvatarConfigAsset() {
                Type = data.Type,
                AssetName = data.AssetName
            });

            //Update blueprint
            config.Assets = newAssets.ToArray();
            blueprint.Data = JsonConvert.SerializeObject(config);
            string modelData = JsonConvert.SerializeObject(blueprint);

            //Store updated blueprint data on the avatar
            avatar.ModelData.Clear();
            avatar.ModelData.Add(modelData);

            //Update Avatar (runtime util is the master for this)
            var runtimeData = avatar.GetComponent<AvatarRuntimeUtil>();

            if (runtimeData == null) {
                Debug.LogError($"Avatar::UpdateAsset: AvatarRuntimeUtil not found!");
                return;
            }

            if (runtimeData.Assets.TryGetValue(data.Type, out var asset)) {
                // The same asset name, compared case-insensitively, leaves the live avatar
                // untouched, and visibility is not refreshed either.
                if (asset.AssetName.Equals(data.AssetName, StringComparison.OrdinalIgnoreCase)) {
                    return;
                }

                //Destroy asset
                asset.BodyParts.ForEach(b => {
                    b.Renderers.ForEach(r => {
                        // The renderer GameObject of every LOD is destroyed for every body part of
                        // the old asset.
                        r.LODRenderers.ForEach(lod => { Destroy(lod.gameObject); });
                    });
                });

                // The old asset's entry is removed here, so that for "none" the type is left empty
                // afterwards.
                runtimeData.Assets.Remove(data.Type);
            }

            //Check for removing the current asset
            if (data.AssetName.Equals("none", StringComparison.OrdinalIgnoreCase)) {
                // "none" only removes the old asset, so there is nothing to instantiate and no
                // visibility refresh.
                return;
            }

            //Instantiate asset and add it to the runtime util
            InstantiateAsset(blueprint, runtimeData, data,
                (error) => { Debug.LogError($"Avatar::UpdateAsset: Failed to instantiate avatar asset, error: {error}"); });

            //Refresh visibility
            RefreshVisibility(avatar);
        }

        public static void Instantiate(Zensatra.Protocol.Proto.Avatar.ModelType type, IList<string> data, Transform parent,
            Action<Avatar> onSuccess, Action<string> onError) {
            // With no singleton instance the call does nothing, and neither callback is invoked.
            // The same holds for the other static entry points below.
            Instance?.InstantiateInternal(type, data, parent, onSuccess, onError);
        }

        public static void Instantiate(Blueprint blueprint, Transform parent, Action<Avatar> onSuccess,
            Action<string> onError) {
            Instance?.InstantiateBlueprint(blueprint, parent, onSuccess, onError);
        }

        public static void InstantiateDefault(Transform parent, Action<Avatar> onSuccess,
            Action<string> onError = null) {
            Instance?.InstantiateDefaultBlueprint(parent, onSuccess, onError);
        }

        public static void InstantiateAsset(Blueprint blueprint, AvatarRuntimeUtil runtimeData, AssetMutation data,
            Action<string> onError) {
            Instance?.InstantiateBlueprintAsset(blueprint, runtimeData, data, onError);
        }

        #region Data Structures

        [Serializable]
        public struct AssetMutation {
            /// <summary>
            /// Asset type string. It is the key both in the configuration's asset list and in
            /// AvatarRuntimeUtil.Assets.
            /// </summary>
            public string Type;

            //Name of avatar configurator detail asset
            //can be "none" to remove currently attached asset.
            public string AssetName;

            /// <summary>
            /// Passed on to the template when the asset is instantiated.
            /// </summary>
            public string VariantName;
        }

        [Serializable]
        public struct ColorMutation {
            public int Priority;
            /// <summary>
            /// Color identifier. It keys AvatarRuntimeUtil.Colors and is matched against material
            /// color bindings.
            /// </summary>
            public string Id;
            public string DisplayName;

            /// <summary>
            /// Parsed with ColorUtility.TryParseHtmlString, so an HTML-style color string such as
            /// "#FF8800" is expected.
            /// </summary>
            public string ColorValue;

            //Index of blended color
            public int CurrentSelection;
        }

        public enum BlueprintType {
            /// <summary>
            /// Zero value, so it doubles as the marker for missing or invalid blueprint JSON.
            /// </summary>
            None = 0,

            //Deprecated, dummy original blueprint with sizing options
            //Note: This template exists just so that this project doesn't break upon loading old avatars.
            v1,

            //Fully customizable avatar based on asset list
            v2
        }

        /// <summary>
        /// Inspector pairing of a blueprint type with the template that builds it.
        /// </summary>
        [Serializable]
        public struct BlueprintTemplate {
            public BlueprintType Type;
            public AvatarTemplate Template;
        }

        [Serializable]
        public struct Blueprint {
            public BlueprintType Type;
            /// <summary>
            /// Template-specific JSON. For UpdateColor and UpdateAsset it holds a serialized
            /// AvatarConfiguration.
            /// </summary>
            public string Data;
        }

        #endregion
    }
}
