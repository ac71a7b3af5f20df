/*
 * Common base for platform components whose activation is driven through the abstract SetActive.
 */
using UnityEngine;

namespace Zensatra.Platforms
{
	public abstract class AbstractPlatform : MonoBehaviour
	{

		public abstract void SetActive(bool active);
	}
}
