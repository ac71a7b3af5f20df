/*
 * Orders avatar configuration colors by their AssetColorIndex values, ascending, for use with
 * List.Sort or Array.Sort.
 */
using System.Collections.Generic;

namespace Zensatra.Avatars
{
    internal class AvatarColorComparer : IComparer<AvatarConfiguration.AvatarConfigColor>
    {
        public int Compare(AvatarConfiguration.AvatarConfigColor a, AvatarConfiguration.AvatarConfigColor b) {
            return a.AssetColorIndex.CompareTo(b.AssetColorIndex);
        }
    }
}
