using UnityEngine;
using UnityEngine.UI;
using Zensatra.Tools;

/// <summary>
/// Set the dimension on a rect transform through Unity's SendMessage.
/// </summary>
public class CanvasDimensionSetter : MonoBehaviour
{
    [SerializeField]
    private RectTransform rectTransform;

    void Awake()
    {
    }

    /// <summary>
    /// Resizes along the current anchors, so stretched anchors change the size delta instead.
    /// </summary>
    public void SetWidth(float width)
    {
        rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
    }

    public void SetHeight(float height)
    {
        rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }
}
