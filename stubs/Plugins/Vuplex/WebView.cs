// Stand-in for Vuplex 3D WebView's web view (Vuplex.WebView: IWebView, the feature interfaces,
// StandaloneWebView, Web), written from this program's calls only. Like the plug-in's, a view is a
// component on its prefab's object. It draws nothing: it keeps the
// URL or HTML it was given, reports each load as finished on the next frame, records what the
// program posts to the page (PostedMessages, ExecutedScripts) and lets a caller play the page's
// part with EmitMessage, which raises MessageEmitted. The RTC pipe page plays its own part (RtcPipePage).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Plugins;

namespace Vuplex.WebView
{
    public interface IWebView
    {
        bool IsDisposed { get; }
        string Url { get; }
        Vector2Int Size { get; }
        Texture2D Texture { get; }
        event EventHandler<TerminatedEventArgs> Terminated;
        event EventHandler Resized;
        event EventHandler<UrlChangedEventArgs> UrlChanged;
        event EventHandler<EventArgs<string>> TitleChanged;
        event EventHandler<ProgressChangedEventArgs> LoadProgressChanged;
        event EventHandler PageLoadFailed;
        event EventHandler<FocusedInputFieldChangedEventArgs> FocusedInputFieldChanged;
        event EventHandler<EventArgs<string>> MessageEmitted;
        void LoadUrl(string url);
        void LoadHtml(string html);
        void Reload();
        void GoBack();
        void GoForward();
        Task<bool> CanGoBack();
        Task<bool> CanGoForward();
        void Scroll(Vector2 scrollDelta, Vector2 point);
        void SetFocused(bool focused);
        void SendKey(string key);
        void Copy();
        void Cut();
        void SelectAll();
        void ZoomIn();
        void ZoomOut();
        void PostMessage(string data);
        void ExecuteJavaScript(string javaScript);
        Task<byte[]> CaptureScreenshot();
    }

    public interface IWithDownloads
    {
        event EventHandler<DownloadChangedEventArgs> DownloadProgressChanged;
        void SetDownloadsEnabled(bool enabled);
    }

    public interface IWithFileSelection
    {
        event EventHandler<FileSelectionEventArgs> FileSelectionRequested;
    }

    public interface IWithSettableUserAgent
    {
        void SetUserAgent(bool mobile);
    }

    public class StandaloneWebView : MonoBehaviour, IWebView, IWithDownloads, IWithFileSelection, IWithSettableUserAgent
    {
        // Every web view made so far, so that a caller playing the pages can find them.
        public static readonly List<StandaloneWebView> Instances = new List<StandaloneWebView>();
        public readonly List<string> PostedMessages = new List<string>();
        public readonly List<string> ExecutedScripts = new List<string>();
        public WebViewOptions Options { get; private set; }
        public string Html { get; private set; }

        readonly List<string> history = new List<string>();
        int historyIndex = -1;

        // Made on the prefab's object, as the plug-in's views are.
        public static StandaloneWebView Create(GameObject gameObject, Vector2Int size, WebViewOptions options = null)
        {
            var view = gameObject.AddComponent<StandaloneWebView>();
            view.Size = size;
            view.Options = options;
            Instances.Add(view);
            return view;
        }

        public bool IsDisposed { get; private set; }
        public string Url { get; private set; }
        public Vector2Int Size { get; private set; }

        // A blank texture of the view's size: nothing is drawn into it.
        Texture2D texture;
        public Texture2D Texture => texture ??= new Texture2D(Size.x, Size.y);

        public event EventHandler<TerminatedEventArgs> Terminated;
        public event EventHandler Resized;
        public event EventHandler<UrlChangedEventArgs> UrlChanged;
        public event EventHandler<EventArgs<string>> TitleChanged;
        public event EventHandler<ProgressChangedEventArgs> LoadProgressChanged;
        public event EventHandler PageLoadFailed;
        public event EventHandler<FocusedInputFieldChangedEventArgs> FocusedInputFieldChanged;
        public event EventHandler<EventArgs<string>> MessageEmitted;
        public event EventHandler<DownloadChangedEventArgs> DownloadProgressChanged;
        public event EventHandler<FileSelectionEventArgs> FileSelectionRequested;

        public void LoadUrl(string url)
        {
            if (history.Count > historyIndex + 1) history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
            history.Add(url);
            historyIndex = history.Count - 1;
            Navigate(url);
            RtcPipePage.Load(this, url, EmitMessage);
        }

        public void LoadHtml(string html)
        {
            Html = html;
            Navigate("about:blank");
        }

        public void Reload() => Navigate(Url);
        public void GoBack() { if (historyIndex > 0) Navigate(history[--historyIndex]); }
        public void GoForward() { if (historyIndex < history.Count - 1) Navigate(history[++historyIndex]); }
        public Task<bool> CanGoBack() => Task.FromResult(historyIndex > 0);
        public Task<bool> CanGoForward() => Task.FromResult(historyIndex < history.Count - 1);

        // The load is reported on the next frame, as a browser answers after the call returns.
        void Navigate(string url)
        {
            if (IsDisposed) return;
            LoadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(ProgressChangeType.Started, 0));
            FrameHook.NextFrame(() =>
            {
                if (IsDisposed) return;
                // UrlChanged tells of a changed URL, as the plug-in's does: a load of the shown URL raises none.
                var changed = Url != url;
                Url = url;
                if (changed) UrlChanged?.Invoke(this, new UrlChangedEventArgs(url));
                TitleChanged?.Invoke(this, new EventArgs<string>(url));
                LoadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(ProgressChangeType.Finished, 1));
            });
        }

        public void Resize(int width, int height)
        {
            Size = new Vector2Int(width, height);
            texture = null;
            Resized?.Invoke(this, EventArgs.Empty);
        }

        public void PostMessage(string data) { PostedMessages.Add(data); RtcPipePage.Post(this, data); }
        public void ExecuteJavaScript(string javaScript) => ExecutedScripts.Add(javaScript);

        // The page's part: a message the page sends to the program.
        public void EmitMessage(string message) => MessageEmitted?.Invoke(this, new EventArgs<string>(message));

        public Task<byte[]> CaptureScreenshot() => Task.FromResult(new byte[0]);

        public void Scroll(Vector2 scrollDelta, Vector2 point) { }
        public void SetFocused(bool focused) { }
        public void SendKey(string key) { }
        public void Copy() { }
        public void Cut() { }
        public void SelectAll() { }
        public void ZoomIn() { }
        public void ZoomOut() { }
        public void PointerDown(Vector2 point, PointerOptions options) { }
        public void PointerUp(Vector2 point, PointerOptions options) { }
        public void SetDownloadsEnabled(bool enabled) { }
        public void SetUserAgent(bool mobile) { }

        public void Dispose()
        {
            IsDisposed = true;
            Instances.Remove(this);
        }

        public static void SetChromiumLogLevel(ChromiumLogLevel level) { }
        public static void EnableRemoteDebugging(int port) => Debug.Log($"StandaloneWebView: no browser here, remote debugging on port {port} not opened");
        public static void SetScreenSharingEnabled(bool enabled) { }
    }

    public static class Web
    {
        public static void EnableRemoteDebugging() { }
        public static void SetUserAgent(string userAgent) { }
        public static void SetCameraAndMicrophoneEnabled(bool enabled) { }
        public static void ClearAllData() { }
    }
}
