/*
 * Plain data for a web view. The first struct holds the URL, title and sharing flag, and the
 * second holds whether back and forward navigation are available.
 */
using Zensatra.Audio;
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Network.Handlers;
using Zensatra.Protocol;
using Zensatra.Protocol.Proto;
using SFB;
using Zensatra.MessageQueue.Proto;
using Vuplex.WebView;
using Proto = Zensatra.Protocol.Proto;
using UnityEngine;
using UnityEngine.Networking;

namespace Zensatra.Media.Objects
{
    public struct WebviewState
    {
        public string url;
        public string title;
        public bool sharing;
    }
     
    public struct WebViewNavigation
    {
        public bool canGoBack;
        public bool canGoForward;
    }
}
