/*
 * Size states, with None as the default value 0.
 */
namespace Zensatra.Avatars
{
    public enum PsPState
    {
        None,
        Small,
        Medium,
        Large
    }
}
