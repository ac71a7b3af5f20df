// Stand-in for the MimeTypeMap library (MimeTypes.MimeTypeMap, MimeTypes.LibraryAdapters), written
// from this program's calls only. The table is the served MimeTypesMap package (HeyRed.Mime).
using HeyRed.Mime;

namespace MimeTypes
{
    public static class MimeTypeMap
    {
        // Takes an extension (".png") or a file name; an unknown or empty one gives
        // "application/octet-stream".
        public static string GetMimeType(string extensionOrName) => MimeTypesMap.GetMimeType(extensionOrName ?? "");
    }
}

namespace MimeTypes.LibraryAdapters
{
    // The program only imports this namespace.
    internal static class Namespace { }
}
