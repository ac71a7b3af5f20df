/*
 * Places this object at Target's world position and rotation when Move is called, then raises
 * OnMove.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

namespace Zensatra.Tools
{
    public class MoveTo : MonoBehaviour
    {
        [FormerlySerializedAs("OriginalPositionAndRotation")]
        public Transform Target;
        [FormerlySerializedAs("ResetObject")]
        public UnityEvent OnMove;

        void Awake()
        {
        }

        public void Move()
        {
            // Without a Target the transform stays put, but OnMove is still raised.
            transform.position = Target ? Target.position : transform.position;
            transform.rotation = Target ? Target.rotation : transform.rotation;

            OnMove?.Invoke();
        }

        /// <summary>
        /// Unity also calls a MonoBehaviour's Reset in the editor when the component is added or
        /// reset, which runs Move there.
        /// </summary>
        [System.Obsolete("This method has been deprecated. Use Move instead.")]
        public void Reset() => Move();
    }
}
