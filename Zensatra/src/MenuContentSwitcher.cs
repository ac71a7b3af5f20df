/*
 * Tab-style menu helpers: SwitchContent hides every listed content object and then shows the given
 * one, and ButtonColors paints all listed buttons and their text inactive before colouring the
 * clicked image active.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MenuContentSwitcher : MonoBehaviour
{
    public List<GameObject> Contents = new List<GameObject>();
    public List<GameObject> Buttons = new List<GameObject>();

    public Color ActiveColor = new Color();
    public Color InActiveColor = new Color();



    public void SwitchContent(GameObject go)
    {
        foreach (var content in Contents)
        {
            content.SetActive(false);
        }

        // The target is shown after the loop, so it stays visible even when it is in Contents.
        go.SetActive(true);
    }


    public void ButtonColors(Image bi)
    {
        foreach (var bt in Buttons)
        {
            bt.GetComponent<Image>().color = InActiveColor;
            bt.GetComponentInChildren<Text>().color = InActiveColor;
        }
        bi.color = ActiveColor;
        bi.GetComponentInChildren<Text>().color = ActiveColor;
    }

}
