/*
 * Record pairing an object with its blend speed and range of motion.
 */
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public class RandomEyesLookStatus
    {
        public Object instance { get; set; }
        public float blendSpeed { get; set; }
        public float rangeOfMotion { get; set; }
    }
}
