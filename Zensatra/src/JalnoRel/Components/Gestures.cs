/*
 * Tracks whether the gesture menu is open in a static flag and plays gestures picked from it.
 * Set-mode messages and direct calls both go through SetGestureModeActive, which reports the new
 * state with a send and then updates the flag. Gesture activations are ignored while the menu is
 * closed, and playing a gesture closes the menu first.
 */
using Zensatra.Systems.Avatar;
using UnityEngine;

namespace Zensatra.JalnoRel.Components
{
    public class Gestures : MonoBehaviour
    {
        private const string SetGestureModeTopic = "Set Gesture mode";
        private const string ActivateGestureTopic = "Activate gesture";
        private const string SetGestureModeFromClientTopic = "Set Gesture mode from client";
        
        public static bool MenuOpen;

        private static Gestures instance;

        private void Awake()
        {
            instance = this;
        }

        private void OnEnable()
        {
            Messaging.AddListener(ActivateGestureTopic, ActivateGesture);
            Messaging.AddListener(SetGestureModeTopic, SetGestureMode);
        }

        private void OnDisable()
        {
            Messaging.RemoveListener(ActivateGestureTopic, ActivateGesture);
            Messaging.RemoveListener(SetGestureModeTopic, SetGestureMode);
        }

        private void SetGestureMode(string message)
        {
            var data = JsonUtility.FromJson<BooleanMessage>(message);
            SetGestureModeActive(data.value);
        }
        
        /// <summary>
        /// Empty or missing gesture names are ignored as well, and the menu stays open.
        /// </summary>
        private void ActivateGesture(string message)
        {
            if (!MenuOpen)
            {
                return;
            }
            
            var data = JsonUtility.FromJson<StringMessage>(message);
            if (!string.IsNullOrEmpty(data.value))
            {
                PlayAndCloseMenu(data.value);
            }
        }

        /// <summary>
        /// The send goes out before MenuOpen is updated.
        /// </summary>
        public static void SetGestureModeActive(bool active)
        {
            Messaging.Send(SetGestureModeFromClientTopic, active);
            MenuOpen = active;
        }
        
        public static void PlayAndCloseMenu(string name)
        {
            Debug.Log($"Gestures::PlayAndCloseMenu: Playing {name}");
        
            SetGestureModeActive(false);
            
            AvatarGestureSystem.PlayLocal(name, 0.5f);
        }
    }
}
