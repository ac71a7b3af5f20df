// Stand-in for Kronnect HighlightPlus (HighlightPlus: HighlightEffect, HighlightProfile), written
// from this program's calls only. It keeps the profile and the highlighted state; nothing is drawn.
using UnityEngine;

namespace HighlightPlus
{
    public class HighlightProfile : ScriptableObject { }

    public class HighlightEffect : MonoBehaviour
    {
        public HighlightProfile profile;
        public bool highlighted;
        public void ProfileLoad(HighlightProfile profile) => this.profile = profile;
        public void SetHighlighted(bool state) => highlighted = state;
    }
}
