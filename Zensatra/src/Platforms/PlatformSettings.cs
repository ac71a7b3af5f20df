/*
 * Asset created from the editor menu that holds the platform prefab, which PlatformSetup loads
 * through Resources and instantiates at start.
 */
using UnityEngine;

namespace Zensatra.Platforms
{
	[CreateAssetMenu(fileName = "ZensatraPlatformSettings", menuName = "Zensatra/Zensatra Platform Settings", order = 1)]
	public class PlatformSettings : ScriptableObject
	{
		[Tooltip("Reference to prefab to be instantiated")]
		[SerializeField] private AbstractPlatform platformPrefab;

		public AbstractPlatform GetPlatformPrefab()
		{
			return platformPrefab;
		}
	};
}
