namespace Zensatra.Interfaces
{
    /// <summary>
    /// Simplified presentation source that does not handle join presentation
    /// </summary>
    public interface IPresentationSource
    {
        public void StartPresentation();
        public void StopPresentation();
    }
}
