// Stand-in for the rest of the TrailsFX asset: the TrailStyle enum that TrailStyleProperties
// extends. Only the member the program names is written.
namespace TrailsFX
{
    public enum TrailStyle { SpaceDistortion }
}
