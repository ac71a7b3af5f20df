/*
 * Routes each received message to the callbacks registered for its type hash. Listen and Unlisten
 * edit per-type callback lists under a lock on the dictionary, and Receive copies the matching
 * list under that same lock, then calls the copy outside it.
 */
using System.Collections.Generic;

namespace Zensatra.MessageQueue
{
    public class MessageDispatch
    {
        public delegate void ListenerCallback(Message message);

        readonly Dictionary<TypeHash, List<ListenerCallback>> listeners = new Dictionary<TypeHash, List<ListenerCallback>>();

        public void Listen(TypeHash type, ListenerCallback callback)
        {
            lock (listeners)
            {
                if (!listeners.TryGetValue(type, out var list))
                {
                    listeners[type] = list = new List<ListenerCallback>();
                }
                list.Add(callback);
            }
        }

        public void Unlisten(TypeHash type, ListenerCallback callback)
        {
            lock (listeners)
            {
                if (listeners.TryGetValue(type, out var list))
                {
                    // Remove drops only the first matching entry, so a callback listened twice
                    // still fires once; an emptied list stays in the dictionary.
                    list.Remove(callback);
                }
            }
        }

        public void Receive(Message message)
        {
            ListenerCallback[] targets;
            lock (listeners)
            {
                if (!listeners.TryGetValue(message.Type, out var list))
                {
                    // A message whose type has no listeners is dropped without notice.
                    return;
                }
                // The snapshot lets callbacks Listen or Unlisten without changing the list being
                // iterated.
                targets = list.ToArray();
            }
            foreach (var cb in targets)
            {
                cb(message);
            }
        }
    }
}
