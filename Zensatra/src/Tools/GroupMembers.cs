using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Tools
{
    /// <summary>
    /// Marks a GameObject as a member of a group.
    /// The group is defined by the Members values.
    /// WARNING! The GameObject can only be a member of ONE group, not more. For that you'd need a different class.
    /// </summary>
    public class GroupMembers : MonoBehaviour
    {
        /// <summary>
        /// Read straight from the inspector list, so it may be null or hold duplicates.
        /// </summary>
        public List<GameObject> Members;

        public List<GameObject> GetMembers()
        {
            return Members;
        }
    }
}
