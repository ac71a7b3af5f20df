/*
 * The lifecycle of a media presentation. It starts and returns its initial state through an out
 * parameter, joins an existing state, applies updates, and stops. Updates are reported as an ID
 * string paired with a protocol media state.
 */
using Zensatra.Protocol.Proto;
using MediaObject = Zensatra.Protocol.Proto.MediaObject;
using Presentation = Zensatra.Protocol.Proto.Presentation;

namespace Zensatra.Interfaces
{
    public interface IMediaPresentation
    {
        public event System.Action<string, MediaObject.MediaObjectState> PresentationUpdate;
        public bool JoinPresentation(MediaObject.MediaObjectState state);
        /// <summary>
        /// Returns whether starting succeeded, with the state to share given through the out
        /// parameter.
        /// </summary>
        public bool StartPresentation(out MediaObject.MediaObjectState state);
        public void UpdatePresentation(MediaObject.MediaObjectState state);
        public void StopPresentation();

        public bool IsPersistent();
        public bool CanReuse();

        public string GetId();
        public uint GetSourceClientId();
        public int GetSourceMediaId();
        public Presentation.Start.Types.Type GetPresentationType();
    }
}
