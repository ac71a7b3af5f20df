/*
 * Small, medium and large mouth weights Salsa3D fills each LateUpdate.
 */
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    [System.Serializable]
    public class SalsaBlendAmounts
    {
        public float saySmall;
        public float sayMedium;
        public float sayLarge;
    }
}
