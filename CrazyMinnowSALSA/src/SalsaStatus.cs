/*
 * Message Salsa2D and Salsa3D send receivers as Salsa_OnTalkStatusChanged when talking starts or
 * stops.
 */
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public class SalsaStatus
    {
        public Object instance { get; set; }
        public string talkerName { get; set; }
        public bool isTalking { get; set; }
        public string clipName { get; set; }
    }
}
