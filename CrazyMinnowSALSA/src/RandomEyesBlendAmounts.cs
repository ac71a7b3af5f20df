/*
 * Serializable holder of five floats: four look directions and blink, unbounded here.
 */
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    [System.Serializable]
    public class RandomEyesBlendAmounts
    {
        public float lookUp;
        public float lookDown;
        public float lookLeft;
        public float lookRight;
        public float blink;
    }
}
