/*
 * On Awake, enables camera, microphone and screen sharing for Vuplex web views.
 */
using UnityEngine;
using Vuplex.WebView;

public class EnableScreenshare : MonoBehaviour
{
    void Awake()
    {
        Vuplex.WebView.Web.SetCameraAndMicrophoneEnabled(true);
        StandaloneWebView.SetScreenSharingEnabled(true);
    }
}
