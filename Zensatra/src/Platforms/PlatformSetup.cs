/*
 * On Start, loads PlatformSettings from Resources at the configured path, instantiates its
 * platform prefab under this object and activates it. A missing settings asset or prefab is logged
 * as an error.
 */
using UnityEngine;

namespace Zensatra.Platforms
{
    public class PlatformSetup : MonoBehaviour
    {
        [Tooltip("Path to PlatformSettings using Resources.Load")]
        [SerializeField]
        private string platformSettingsPath = "ZensatraPlatformSettings";

        void Start()
        {
            Debug.Log($"PlatformSetup::Start: Instantiating platform using setting in {platformSettingsPath} path");
            if (GetPlatformPrefab() is var platformPrefab && platformPrefab != null)
            {
                Instantiate(platformPrefab, transform)
                    .SetActive(true);
            }
            else
            {
                Debug.LogError("PlatformSetup::Start: Platform prefab not found!");
            }
        }

        private AbstractPlatform GetPlatformPrefab()
        {
            // Resources.Load returns null when no PlatformSettings exists at the path, which sends
            // Start to its error branch.
            if (Resources.Load<PlatformSettings>(platformSettingsPath) is var settings && settings != null)
            {
                return settings.GetPlatformPrefab();
            }

            return null;
        }
    }
}
