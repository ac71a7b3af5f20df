namespace Zensatra.Interfaces
{
    /// <summary>
    /// Implement this interface to receive the spawn arguments when the object
    /// is spawned. Useful for initializing the object with data that was sent
    /// along with the original creation message.
    /// </summary>
    public interface IHandleObjectSpawnArgs
    {
        /// <summary>
        /// The arguments arrive as a string, so implementers parse them.
        /// </summary>
        void HandleObjectSpawnArgs(string args);
    }
}
