using System;
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    /// <summary>
    /// Serializable entry pairing a blend shape index and name with its own blend speed and range.
    /// </summary>
    [Serializable()]
    public class Shape
    {
        public int index; // the shape index
        public string name = "";    // the shape name
        public float blendSpeed = 5f;   // given speed at which to blend the shape
        public float rangeOfMotion; // the deformation of the the shape

        /// <summary>
        /// The parameterless constructor keeps the field defaults, including a blendSpeed of 5.
        /// </summary>
        public Shape () { }

        public Shape(int index, string name, float blendSpeed, float rangeOfMotion)
        {
            this.index = index;
            this.name = name;
            this.blendSpeed = blendSpeed;
            this.rangeOfMotion = rangeOfMotion;
        }
    }
}
