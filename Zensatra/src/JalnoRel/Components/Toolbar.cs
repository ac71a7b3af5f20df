/*
 * Relays toolbar size messages to code outside the messaging system: each message's JSON width and
 * height are parsed and raised through the static SizeChange event.
 */
using System;
using Zensatra.JalnoRel.UI;
using Zensatra.Utils;
using UnityEngine;


namespace Zensatra.JalnoRel.Components
{
    public class Toolbar : MonoBehaviour
    {
        [Serializable]
        public struct SizeMessage
        {
            public int width;
            public int height;
        }
        private const string SetSizeTopic = "Set Toolbar size";
        
        public static event Action<int, int> SizeChange;
        
        void OnEnable()
        {
            Messaging.AddListener(SetSizeTopic, SetSize);
        }
            
        void OnDisable()
        {
            Messaging.RemoveListener(SetSizeTopic, SetSize);
        }
        
        /// <summary>
        /// Fields missing from the JSON stay 0, so {"width":300} raises SizeChange(300, 0).
        /// </summary>
        void SetSize(string message)
        {
            var args = JsonUtility.FromJson<SizeMessage>(message);
            SizeChange?.Invoke(args.width, args.height);
        }
    }
}
