/*
 * Bridges the hand UI and string messages: the UI's Active event goes out as a Hand.SetActive
 * boolean message, and incoming Hand.SetSize messages resize the UI.
 */
using Zensatra.JalnoRel.UI;
using Newtonsoft.Json;
using UnityEngine;

namespace Zensatra.JalnoRel.Components
{
    public class Hand : MonoBehaviour
    {
        private const string HandActiveTopic = "Hand.SetActive";
        private const string HandSizeTopic = "Hand.SetSize";
        
        private void OnEnable()
        {
            UI.Hand.Active += OnHandUIActive;
            Messaging.AddListener(HandSizeTopic, SetSize);
        }
        
        private void OnDisable()
        {
            UI.Hand.Active -= OnHandUIActive;
            Messaging.RemoveListener(HandSizeTopic, SetSize);
        }

        [System.Serializable]
        private struct Size
        {
            public int width;
            public int height;
        }
        
        /// <summary>
        /// JSON {"width":800,"height":600} becomes Vector2Int(800,600); missing keys stay 0.
        /// </summary>
        private void SetSize(string message)
        {
            var size = JsonConvert.DeserializeObject<Size>(message);
            var vector2Int = new Vector2Int(size.width, size.height);
            Debug.Log("Hand::SetSize: " + vector2Int);
            UI.Hand.SetSize(vector2Int);
        }

        private void OnHandUIActive(bool active)
        {
            Messaging.Send(new Message<BooleanMessage>
            {
                topic = HandActiveTopic,
                args = new BooleanMessage
                {
                    value = active
                }
            });
        }
    }
}
