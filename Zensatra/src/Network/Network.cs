/*
 * Enumerations for transport channels, how an object was created, and ping results.
 */
namespace Zensatra.Network
{
    public enum Channel
    {
        ordered,
        unordered,
        /// <summary>
        /// Control is explicitly 3, so the values are 0, 1 and 3, and 2 is unnamed.
        /// </summary>
        control = 3
    }
    
    public enum ObjectCreationMethod
    {
        CreatedLocally,
        CreatedBeforeJoining,
        CreatedAfterJoining
    }
    
    public enum NetworkPingStatus
    {
        Ok,
        MissingTCP,
        MissingUDP,
        Error
    }
}
