using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

[RequireComponent(typeof(TextMeshProUGUI))]
public class OpenHyperlinks : MonoBehaviour, IPointerClickHandler
{

    TextMeshProUGUI pTextMeshPro;
    int m_selectedLink = -1;

    void OnEnable()
    {
        pTextMeshPro = GetComponent<TextMeshProUGUI>();
    }

    /// <summary>
    /// Uses the mouse position, not the event's position, to find the link under the pointer.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {

        // Returns -1 when no link lies under the point.
        int linkIndex = TMP_TextUtilities.FindIntersectingLink(pTextMeshPro, Input.mousePosition, Camera.main);

        if (linkIndex != -1)
        { // was a link clicked?
            TMP_LinkInfo linkInfo = pTextMeshPro.textInfo.linkInfo[linkIndex];

            // Only links in the text whose ID holds a URL open anything meaningful.
            Application.OpenURL(linkInfo.GetLinkID());
            // open the link id as a url, which is the metadata we added in the text field
        }
    }
}
