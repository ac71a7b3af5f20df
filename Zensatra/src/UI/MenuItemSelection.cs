/*
 * Holds only a reference to a menu prefab and has no behavior.
 */
using UnityEngine;

namespace Zensatra.UI
{
    public class MenuItemSelection : MonoBehaviour
    {
        public GameObject MenuPrefab;
    }
}
