using System;
using UnityEngine;
using System.Collections.Generic;

namespace CrazyMinnow.SALSA
{
    /// <summary>
    /// Serializable named collection of shapes with flags for the preview and shapes tabs.
    /// </summary>
    [Serializable()]
    public class Group
    {
        public string name = "";    // the user given group name
        public bool preview; // flag this shape to be displayed in the Preview tab for easy custom inspector navigation
        public bool hide;  // hide the shapes of this group from the "Shapes" tab interface
       /// <summary>
       /// Starts as an empty list, so it is never null when a new instance is created.
       /// </summary>
       public List<Shape> shapes = new List<Shape>(); // the list of shapes in this group
    }
}
