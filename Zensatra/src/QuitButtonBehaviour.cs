/*
 * Shows the quit button on Awake and exposes QuitApplication for the button to call.
 */
using Zensatra.Tools;
using UnityEngine;

public class QuitButtonBehaviour : MonoBehaviour
{
    public GameObject QuitButton;


    public void Awake()
    {
        QuitButton.SetActive(true);
    }


    public void QuitApplication()
    {
        Application.Quit();
    }

}
