/*
 * A versioned avatar color setup made of color classes. Each class has an ID, a priority and an
 * array of preset color strings.
 */
using System;
using Zensatra;
using UnityEngine;

namespace Zensatra.Avatars
{
    [Serializable]
    public struct AvatarColors
    {
        public int Version;
        public AvatarColorClass[] ColorClasses;
        
        [Serializable]
        public struct AvatarColorClass
        {
            public string Id;
            public int Priority;
            public string[] PresetColors;
        }
    }
}
