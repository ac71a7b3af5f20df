/*
 * Rotates the object in local space every frame by Direction × Speed, scaled by frame time.
 */
using UnityEngine;

namespace Zensatra.Tools
{
    public class Rotator : MonoBehaviour
    {
        public Vector3 Direction;
        public float Speed;

        void Update()
        {
            transform.Rotate(Direction * Speed * Time.deltaTime);
        }
    }
}
