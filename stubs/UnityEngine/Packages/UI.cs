// Stand-in for Unity's UGUI package (UnityEngine.UI) and the Canvas module, from this program's calls only.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Canvas : Behaviour { }
    public class CanvasGroup : Behaviour { }
    public class CanvasRenderer : Component { }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour { }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class RawImage : MaskableGraphic { }
    public class Text : MaskableGraphic { }
    public class Selectable : UIBehaviour { }
    public class Button : Selectable { }
    public class Toggle : Selectable { }
    public class Slider : Selectable { }
    public class Scrollbar : Selectable { public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom } }
    public class InputField : Selectable { }
    public class ScrollRect : UIBehaviour { }
    public class CanvasScaler : UIBehaviour { }
    public class GraphicRaycaster : BaseRaycaster { }
}
