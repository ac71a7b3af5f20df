// Stand-in for StandaloneFileBrowser (namespace SFB), written from this program's calls only: the
// program only imports the namespace.
namespace SFB
{
    internal static class StandaloneFileBrowser { }
}
