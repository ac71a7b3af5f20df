/*
 * Extension method reporting color support: every trail style except SpaceDistortion supports
 * color.
 */
namespace TrailsFX
{

public static class TrailStyleProperties
{
    public static bool supportsColor(this TrailStyle s)
    {
        return !(s == TrailStyle.SpaceDistortion);
    }
}

}
