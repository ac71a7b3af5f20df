/*
 * Static front end for personal space. The last PersonalSpaceHandler to wake registers itself as
 * the instance. The static calls toggle its PersonalSpaceProtection component, set the radius to
 * Small when enabling or None when disabling, and raise PersonalSpaceEnabled. Without a live
 * instance, the calls do nothing and IsActive reports false.
 */
using UnityEngine;
using System;

namespace Zensatra.Avatars
{
    public class PersonalSpaceHandler : MonoBehaviour
    {
        private static PersonalSpaceHandler instance;
        private PersonalSpaceProtection psp;
        private bool isActive;

        public static bool IsActive => instance && instance.isActive;
        public Action<bool> PersonalSpaceEnabled;

        private void Awake()
        {
            instance = this;
            psp = GetComponent<PersonalSpaceProtection>();
            isActive = psp.enabled;
        }

        private void SetActiveInternal(bool active)
        {
            // Enabling the component runs its OnEnable first, which raises StateChanged with
            // Small; SetRadius below then raises it again with the new radius.
            psp.enabled = active;
            isActive = active;
            psp.SetRadius(active ? PsPState.Small : PsPState.None);
            PersonalSpaceEnabled?.Invoke(active);
        }

        public static void Enable()
        {
            SetActive(true);
        }

        public static void Disable()
        {
            SetActive(false);
        }

        public static void SetActive(bool active)
        {
            if(instance)
                instance.SetActiveInternal(active);
        }
    }
}
