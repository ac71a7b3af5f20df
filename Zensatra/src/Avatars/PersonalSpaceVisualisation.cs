/*
 * Scales this object into a flat disc matching the personal space radius whenever
 * PersonalSpaceProtection, found on the Avatars manager, raises StateChanged.
 */
using UnityEngine;

using Zensatra.Managers;

namespace Zensatra.Avatars
{
    public class PersonalSpaceVisualisation : MonoBehaviour
    {
        private PersonalSpaceProtection psp;
        private float radius;

        private void OnEnable()
        {
            psp = ZensatraManager<Avatars>.Instance.GetComponent<PersonalSpaceProtection>();
            psp.StateChanged += OnStateChanged;
        }

        private void OnDisable()
        {
            psp.StateChanged -= OnStateChanged;
        }

        private void OnStateChanged(PsPState state)
        {
            // Reads SqrRadius rather than the state argument, and the stored value is the
            // diameter; for example, SqrRadius 2.25 gives 1.5 × 2 = 3.
            radius = Mathf.Sqrt(psp.SqrRadius) * 2;
            transform.localScale = new Vector3(radius, 0.01f, radius);
        }
    }
}
