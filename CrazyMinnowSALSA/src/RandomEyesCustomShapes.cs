using System;
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    /// <summary>
    /// Serializable settings and run-time state for one custom eye blend shape matched by name.
    /// </summary>
    [Serializable()]
    public class RandomEyesCustomShape
    {
        public bool overrideOn = false; // if true, scan continues for more instances of this name
        public bool notRandom = false;  // if true, this shape will blend down and is not involved in the random selection
        public bool isOn; // is the shape currently being used for blending
        public int shapeIndex; // the index of the custom shape
        public float shapeValue;    // the value at which it is curretly being blended
        public string shapeName = "";   // the name to be searched for from the blendshapes to set as a custom shape
        public float blendSpeed = 5;    // the speed at which to blend the shape up or down
        /// <summary>
        /// Constrained to 0 to 100 in the inspector only; values set from code are not checked.
        /// </summary>
        [Range(0, 100)] public float rangeOfMotion = 100;   // finally - the shaping (range of deformation)
    }

   /// <summary>
   /// Adds a reference to the sending object so receivers can tell which component a status came
   /// from.
   /// </summary>
   public class RandomEyesCustomShapeStatus : RandomEyesCustomShape
    {
        public UnityEngine.Object instance { get; set; }
    }
}
