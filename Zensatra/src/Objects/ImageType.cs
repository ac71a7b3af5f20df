/*
 * Image formats, with None as the default value 0.
 */
namespace Zensatra.Objects
{
    public enum ImageType
    {
        None, Jpg, Png
    }
}
