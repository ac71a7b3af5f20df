/*
 * Reads JSON bridge messages with Unity's JsonUtility, where every message has a type field and
 * string messages add a value field, each read by its own static method.
 */
using System;
using UnityEngine;

namespace Zensatra.Browser.Vuplex.Keyboard
{
    [Serializable]
    public class BridgeMessage
    {
        public string type;

        public static string ParseType(string serializedMessage)
        {
            try
            {
                return JsonUtility.FromJson<BridgeMessage>(serializedMessage).type;
            }
            catch (Exception)
            {
                Debug.LogWarning("The bridge message could not be parsed as JSON.");
                // Malformed JSON logs a warning and yields null rather than throwing.
                return null;
            }
        }
    }
    
    [Serializable]
    internal class StringBridgeMessage : BridgeMessage
    {
        public string value;

        public static string ParseValue(string serializedMessage)
        {
            // No catch here, so malformed JSON throws to the caller.
            return JsonUtility.FromJson<StringBridgeMessage>(serializedMessage).value;
        }
    }
}
