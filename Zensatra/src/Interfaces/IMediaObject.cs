/*
 * A media object of type web, video or desktop. It raises int-carrying Initialize and Destroy
 * events, and keeps track of the texture and audio consumers added to it and removed from it.
 */
namespace Zensatra.Interfaces
{
    public interface IMediaObject
    {
        event System.Action<int> Initialize;
        event System.Action<int> Destroy;

        void SetInitParameters(object parameters);
        void DestroyObject();

        void AddTextureConsumer(ITextureConsumer consumer);
        void AddAudioConsumer(IAudioConsumer consumer);

        void RemoveTextureConsumer(ITextureConsumer consumer);
        void RemoveAudioConsumer(IAudioConsumer consumer);

        bool IsControlled();

        int GetId();
        MediaObjectType GetMediaObjectType();

        void SetName(string name);
    }

    /// <summary>
    /// None is the default value 0.
    /// </summary>
    public enum MediaObjectType
    {
        None,
        Web,
        Video,
        Desktop,
    }
}
