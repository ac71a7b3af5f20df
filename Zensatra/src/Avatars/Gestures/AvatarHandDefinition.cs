using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Zensatra.Avatars.Gestures
{
    /// <summary>
    /// Specifies the avatar hand definition for various animation nodes (mostly used for props, eg. when building a props to help with constraining to avatar hands).
    /// </summary>
    public class AvatarHandDefinition : MonoBehaviour
    {
        /// <summary>
        /// Vital hand parts to describe a hand.
        /// </summary>
        public enum HandPart
        {
            None,
            Palm,
            Knuckle,
            BackOfHand
        }

        [Serializable]
        private class HandDefinion
        {
            public HandPart part;
            public Transform transform;
        }
       
        [SerializeField]
        private List<HandDefinion> definitions = new List<HandDefinion>();

        /// <summary>
        /// Retrieves a hand part transform. This can be used as constraint.
        /// </summary>
        public bool TryGetPart(HandPart handPart, out Transform transform)
            {
            transform = null;
            // Only the first entry for a part is used; duplicates are ignored.
            HandDefinion hd = definitions.FirstOrDefault(d => d.part == handPart);
            // True even when the matching entry has no transform assigned, in which case the out
            // value is null.
            if (hd != null)
            {
                transform = hd.transform;
                return true;
            }
            return false;
        }
    }
}
