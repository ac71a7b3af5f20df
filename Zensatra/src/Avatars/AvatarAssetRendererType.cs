/*
 * Names the three avatar parts an asset renderer can belong to.
 */
namespace Zensatra.Avatars
{
    public enum AvatarAssetRendererType{ Head, LeftHand, RightHand }
}
