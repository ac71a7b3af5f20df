// Stand-in for Unity's TextMeshPro package (TMPro), from this program's calls only.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public class TMP_FontAsset : ScriptableObject { }
    public class TMP_Text : MaskableGraphic { }
    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_InputField : Selectable { }
}
