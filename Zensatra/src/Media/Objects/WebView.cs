/*
 * Wraps a Vuplex canvas web view as a media object. Awake instantiates the canvas prefab as a
 * child. When the prefab reports initialization, the underlying IWebView is captured, its events
 * are re-raised through this object's events, and it is registered with WebViewBlitSystem, whose
 * added and updated notifications supply the blit surface texture to the consumers. Each setting
 * is cached in an underscore field before it is pushed to the view. If the view terminates and
 * restore is enabled, a fresh prefab instance is built and those cached values are replayed onto
 * it. Public commands go through TryGetIWebView and do nothing, or return defaults, while no live
 * view exists.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using Zensatra.Browser;
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Platforms;
using Zensatra.Systems.Browser;
using Zensatra.Tools.VR;
using Zensatra.Utils;
using Vuplex.WebView;

namespace Zensatra.Media.Objects
{
    public class WebView : BaseMediaObject
    {
        /// <summary>
        /// URL loaded once, on first initialization only. SetInitParameters sets it only for a
        /// non-empty value, and a restore never uses it.
        /// </summary>
        private string initUrl;
        /// <summary>
        /// When true, OnTerminated rebuilds the prefab instance and replays the cached settings; it
        /// is off by default.
        /// </summary>
        private bool restoreOnTermination = false;
        /// <summary>
        /// Takes precedence over the last known _url when restoring; a null or empty value falls
        /// back to _url.
        /// </summary>
        private string restoreUrl;
        
        #region Exposed Events
        /// <summary>
        /// Terminated is raised before any rebuild starts. Restored is raised only after the new
        /// view has been added to the blit system and its settings replayed.
        /// </summary>
        public event Action Terminated;
        public event Action Restored;
        
        /// <summary>
        /// These pass the original sender and args through unchanged. DownloadProgressChanged and
        /// FileSelectionRequested can only fire when the view implements IWithDownloads or
        /// IWithFileSelection respectively.
        /// </summary>
        public event Action<object, PointerEventArgs> PointerDown;
        public event Action<object, UrlChangedEventArgs> UrlChanged;
        public event Action<object, EventArgs<string>> TitleChanged;
        public event Action<object, ProgressChangedEventArgs> LoadProgressChanged;
        public event Action<object, EventArgs> PageLoadFailed;
        public event Action<object, FocusedInputFieldChangedEventArgs> FocusedInputFieldChanged;
        public event Action<object, DownloadChangedEventArgs> DownloadProgressChanged;
        public event Action<object, FileSelectionEventArgs> FileSelectionRequested;
        public event Action<object, EventArgs<string>> MessageEmitted;

        #endregion
        
        #region Serialized Fields
        [SerializeField]
        private WebViewCanvasPrefab prefab;
        
        [SerializeField]
        private Canvas canvas;
        #endregion

        #region Private Variables
        /// <summary>
        /// Each field keeps the last value written through its private setter, even when no live
        /// view could receive it, so the restore methods can reassign it onto a new instance.
        /// </summary>
        private bool _mobileUserAgent;
        private bool _alwaysEnabled;
        private bool _downloadsEnabled;
        private string _url;
        private Canvas _cullingCanvas;
        private Vector2Int _size;
        private DragMode _dragMode;
        private WebViewBlitSurface.Settings _settings;

        private Canvas inputCanvas;
        /// <summary>
        /// Stored by SetInput so RestoreIWebViewSettings can attach a new forwarder to the same
        /// object.
        /// </summary>
        private RectTransform inputRectTransform;
        
        /// <summary>
        /// Normalized centre of the view, used as the pointer position for VR scrolling.
        /// </summary>
        private Vector2 clickPoint = new Vector2(0.5f, 0.5f);
        
        private WebViewCanvasPrefab instance;
        private RectTransform rectTransform;
        private CanvasWebViewPrefab canvasWebViewPrefab;
        private CustomCanvasPointerInputDetector detector;
        private WebViewBlitSettings blitSettings;
        private CanvasInputForwarder forwarder;
        /// <summary>
        /// Null until the prefab's Initialized event fires, then replaced by the new view after
        /// each restore. Callers of TryGetIWebView pass this field as the out argument, which
        /// reassigns it to its own value.
        /// </summary>
        private IWebView iWebView;
        #endregion

        #region Public Properties
        public bool AlwaysEnabled
        {
            get => _alwaysEnabled;
            // Stores the flag first, so it survives for a restore even when the blit system can't
            // be told now.
            private set
            {
                _alwaysEnabled = value;
                if (TryGetIWebView(out iWebView))
                {
                    WebViewBlitSystem.SetAlwaysEnabled(iWebView, _alwaysEnabled);
                }
            }
        }

        private bool mobileUserAgent
        {
            // Applied only when the view implements IWithSettableUserAgent; otherwise only the
            // cached flag changes.
            set
            {
                _mobileUserAgent = value;
                if (TryGetIWebView(out iWebView))
                {
                    if (iWebView is IWithSettableUserAgent iWithSettableUserAgent)
                    {
                        iWithSettableUserAgent.SetUserAgent(_mobileUserAgent);
                    }
                }
            }
        }
        
        private bool downloadsEnabled
        {
            set
            {
                _downloadsEnabled = value;
                if (TryGetIWebView(out iWebView))
                {
                    if (iWebView is IWithDownloads iWithDownloads)
                    {
                        iWithDownloads.SetDownloadsEnabled(_downloadsEnabled);
                    }
                }
            }
        }
        
        private string url
        {
            // Assigning loads the page at once. OnUrlChanged later overwrites _url with the
            // address the view actually reports, so Url reflects the current page rather than the
            // last request.
            set
            {
                _url = value;
                if (TryGetIWebView(out iWebView))
                {
                    iWebView.LoadUrl(_url);
                }
            }
        }

        private Canvas cullingCanvas
        {
            set
            {
                _cullingCanvas = value;
                if (TryGetIWebView(out iWebView))
                {
                    WebViewBlitSystem.SetOverrideCanvas(iWebView, _cullingCanvas);
                }
            }
        }
        
        private Vector2Int size
        {
            // Resizes the prefab root via sizeDelta; a size of (1280, 720) becomes a sizeDelta of
            // 1280 by 720. This setter and the two below depend only on prefab components, not on
            // the IWebView, which is why a restore can apply them before the new view has
            // initialized.
            set
            {
                _size = value;
                if (rectTransform)
                {
                    rectTransform.sizeDelta = _size;
                }
                else
                {
                    Debug.LogError("WebView::size: rectTransform not found!");
                }
            }
        }
        
        private DragMode dragMode
        {
            set
            {
                _dragMode = value;
                if (canvasWebViewPrefab)
                {
                    canvasWebViewPrefab.DragMode = _dragMode;
                }
                else
                {
                    Debug.LogError("WebView::dragMode: Instance not found!");
                }
            }
        }
        
        private WebViewBlitSurface.Settings settings
        {
            set
            {
                _settings = value;
                if (blitSettings)
                {
                    blitSettings.Settings = _settings;
                }
                else
                {
                    Debug.LogError("WebView::settings: blitSettings not found!");
                }
            }
        }
        
        public string Url => _url;
        public string Title { get; private set; }
        #endregion

        #region Private Properties

        /// <summary>
        /// Gates VR-only scrolling in OnScroll.
        /// </summary>
        private bool isVRActive => DesktopPlatform.CurrentMode == DesktopPlatform.Mode.VR;
        #endregion

        #region Awake/Start/Update

        /// <summary>
        /// SetInitParameters dereferences canvasWebViewPrefab, so it relies on this instantiation
        /// having already run.
        /// </summary>
        protected virtual void Awake()
        {
            CreateWebViewInstance();
        }
        
        protected virtual void OnEnable()
        {
            // These are static events, so the handlers are removed again in OnDisable.
            Navigation.OnScroll += OnScroll;
            WebViewBlitSystem.WebViewAdded += OnBlitSystemWebViewAdded;
            WebViewBlitSystem.WebViewUpdated += OnBlitSystemWebViewUpdated;
        }

        protected virtual void OnDisable()
        {
            Navigation.OnScroll -= OnScroll;
            WebViewBlitSystem.WebViewAdded -= OnBlitSystemWebViewAdded;
            WebViewBlitSystem.WebViewUpdated -= OnBlitSystemWebViewUpdated;
        }

        #endregion
        
        #region WebView Lifecycle

        /// <summary>
        /// A null or disposed view counts as missing. That case logs an error and returns false,
        /// which lets every public command skip its action.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool TryGetIWebView(out IWebView iWebView)
        {
            iWebView = this.iWebView;
            if (iWebView == null || iWebView.IsDisposed)
            {
                Debug.LogError("WebView::TryGetIWebView: IWebView not found!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// With restore set, the old prefab instance is destroyed before a new one is instantiated
        /// under this transform, and its components are cached for later access. The restore flag
        /// travels through the Initialized handler and decides which branch
        /// OnCanvasWebViewInitialized takes.
        /// </summary>
        private void CreateWebViewInstance(bool restore = false)
        {
            Debug.Log($"WebView::CreateWebViewInstance: {Id}, restore {restore}");
            if (restore)
            {
                DestroyWebViewInstance();
            }
          
            instance = Instantiate(
                original: prefab, 
                parent: transform);
            rectTransform = instance.RectTransform;
            canvasWebViewPrefab = instance.CanvasWebViewPrefab;
            detector = instance.Detector;
            blitSettings = instance.Settings;
            
            // A separate subscription is made on each new prefab instance, capturing this call's
            // restore flag.
            canvasWebViewPrefab.Initialized += (_, _) => OnCanvasWebViewInitialized(restore);
            detector.PointerDown += OnDetectorPointerDown;

            // Size, drag mode and blit settings only need the prefab components, so they are
            // replayed at once instead of waiting for the view.
            if (restore)
            {
                RestoreImmmediateSettings();
            }
        }

        /// <summary>
        /// Listeners are registered and the view is added to the blit system before any settings
        /// are replayed. That way the blit system already knows the view when AlwaysEnabled and the
        /// culling canvas are pushed to it.
        /// </summary>
        private void OnCanvasWebViewInitialized(bool restore)
        {
            Debug.Log($"WebView::OnCanvasWebViewInitialized: {Id}");
            iWebView = canvasWebViewPrefab.WebView;
            RegisterWebViewListeners();
            WebViewBlitSystem.AddWebView(iWebView, true, instance.gameObject);

            if (restore)
            {
                // Called directly so the texture consumers are pointed at the rebuilt surface.
                OnBlitSystemWebViewUpdated(iWebView);
                RestoreIWebViewSettings();
                Restored?.Invoke();
            }
            else
            {
                // On first creation, an initial URL is loaded if one was given, and then the base
                // initialization runs.
                if (!string.IsNullOrEmpty(initUrl))
                {
                    iWebView.LoadUrl(initUrl);
                }

                Initialize();
            }
        }
        
        private void DestroyWebViewInstance()
        {
            Debug.Log($"WebView::DestroyWebViewInstance: {Id}");
            // The iWebView field is not cleared here; it keeps referring to the old view until the
            // new prefab initializes.
            Destroy(instance.gameObject);
        }
        #endregion

        #region WebView Event Handling
        private void RegisterWebViewListeners()
        {
            // Runs once per view instance, from OnCanvasWebViewInitialized, so a rebuilt view gets
            // its own subscriptions.
            if (!TryGetIWebView(out iWebView))
            {
                Debug.LogError("WebView::RegisterWebViewListeners: IWebView not found!");
                return;
            }
            Debug.Log($"WebView::RegisterWebViewListeners: {Id}");
            iWebView.Terminated += OnTerminated;
            iWebView.Resized += OnResized;
            iWebView.UrlChanged += OnUrlChanged;
            iWebView.TitleChanged += OnTitleChanged;
            iWebView.LoadProgressChanged += OnLoadProgressChanged;
            iWebView.PageLoadFailed += OnPageLoadFailed;
            iWebView.FocusedInputFieldChanged += OnFocusedInputFieldChanged;
            iWebView.MessageEmitted += OnMessageEmitted;
            // The optional capabilities are detected by type test; without them, the matching
            // events are never raised.
            if (iWebView is IWithDownloads iWithDownloads)
            {
                iWithDownloads.DownloadProgressChanged += OnDownloadProgressChanged;
            }
            if (iWebView is IWithFileSelection iWithFileSelection)
            {
                iWithFileSelection.FileSelectionRequested += OnFileSelectionRequested;
            }
        }
        private void OnDetectorPointerDown(object sender, PointerEventArgs args)
        {
            PointerDown?.Invoke(sender, args);
        }
        
        private void OnResized(object sender, EventArgs e)
        {
            if (TryGetIWebView(out iWebView))
            {
                WebViewBlitSystem.UpdateWebView(iWebView);   
            }
        }
        
        private void OnScroll(Vector2 value, bool isLeftHand)
        {
            // Scrolls only in VR mode and only while the detector reports hovering, always at the
            // centre point. The hand flag does not affect the result.
            if (!TryGetIWebView(out iWebView) || !isVRActive || !instance.Detector.IsHovering)
                return;
            
            iWebView.Scroll(value, clickPoint);
        }
        
        /// <summary>
        /// Every WebView instance receives this static notification, so only the one whose own view
        /// was added continues. It then takes the WebViewBlitSurface found among its children, the
        /// prefab instance, as its texture.
        /// </summary>
        private void OnBlitSystemWebViewAdded(IWebView webView)
        {
            if (webView != iWebView)
            {
                return;
            }
            
            Debug.Log($"WebView::OnBlitSystemWebViewAdded: {Id}");
            texture = GetComponentInChildren<WebViewBlitSurface>();

            if (texture == null)
            {
                Debug.LogError("WebView::OnBlitSystemWebViewAdded: ITextureProducer not found, WebView failed to initialize!");
                return;
            }
        }
        
        /// <summary>
        /// Hands the current texture to every registered consumer, but only for this object's own
        /// live view.
        /// </summary>
        private void OnBlitSystemWebViewUpdated(IWebView webView)
        {
            if (!TryGetIWebView(out iWebView) || 
                iWebView != webView)
            {
                return;
            }
            
            Debug.Log($"WebView::OnBlitSystemWebViewUpdated: {Id}");
            textureConsumers.ForEach(c => c.SetSource(texture));
        }

        /// <summary>
        /// Logs the termination reason and notifies listeners. Only if restore is enabled does it
        /// rebuild the prefab, which eventually raises Restored.
        /// </summary>
        private void OnTerminated(object sender, TerminatedEventArgs e)
        {
            Debug.LogError($"WebView::OnIWebViewTerminated: {Id} IWebView terminated, reason {e.Type}!");
            Terminated?.Invoke();
            if (restoreOnTermination)
            {
                Debug.Log($"$WebView::OnTerminated: Restoring {Id}");
                CreateWebViewInstance(true);
            }
        }
        #endregion

        #region Restore
        /// <summary>
        /// Reassigning each cached field through its setter replays the value onto the newly
        /// instantiated prefab components.
        /// </summary>
        private void RestoreImmmediateSettings()
        {
            Debug.Log($"WebView::RestoreImmmediateSettings: {Id}");
            size = _size;
            dragMode = _dragMode;
            settings = _settings;
        }
        
        /// <summary>
        /// Runs only after the new IWebView exists, because these setters all need a live view.
        /// </summary>
        private void RestoreIWebViewSettings()
        {
            Debug.Log($"WebView::RestoreIWebViewSettings: {Id}");
            AlwaysEnabled = _alwaysEnabled;
            downloadsEnabled = _downloadsEnabled;
            cullingCanvas = _cullingCanvas;
            // If restoreUrl is empty and the view was last on some page, that page held in _url is
            // reloaded; a non-empty restoreUrl wins instead.
            url = string.IsNullOrEmpty(restoreUrl) ? _url : restoreUrl;

            // An existing forwarder still targets the destroyed detector, so it is replaced by a
            // new component on the stored input transform that targets the new detector.
            if (forwarder != null)
            {
                Destroy(forwarder);
                forwarder = inputRectTransform.gameObject.AddComponent<CanvasInputForwarder>();
                forwarder.SetTarget(detector);
            }
        }
        #endregion
        
        #region WebView Event Forwarding
        
        private void OnFileSelectionRequested(object sender, FileSelectionEventArgs e)
        {
            FileSelectionRequested?.Invoke(sender, e);
        }
        
        private void OnDownloadProgressChanged(object sender, DownloadChangedEventArgs e)
        {
            DownloadProgressChanged?.Invoke(sender, e);
        }
        
        private void OnMessageEmitted(object sender, EventArgs<string> e)
        {
            MessageEmitted?.Invoke(sender, e);
        }
        
        private void OnFocusedInputFieldChanged(object sender, FocusedInputFieldChangedEventArgs e)
        {
            FocusedInputFieldChanged?.Invoke(sender, e);
        }
        
        private void OnLoadProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            LoadProgressChanged?.Invoke(sender, e);
        }

        private void OnPageLoadFailed(object sender, EventArgs e)
        {
            PageLoadFailed?.Invoke(sender, e);
        }

        private void OnUrlChanged(object sender, UrlChangedEventArgs e)
        {
            // Keeps _url in step with navigation so that GetState and a restore both use the page
            // actually shown.
            _url = e.Url;
            UrlChanged?.Invoke(sender, e);
        }

        private void OnTitleChanged(object sender, EventArgs<string> e)
        {
            // Caches the title for the Title property and for GetState.
            Title = e.Value;
            TitleChanged?.Invoke(sender, e);
        }

        #endregion
        
        #region BaseMediaObject Overrides
        /// <summary>
        /// A null argument is ignored and a wrong type is logged. Size is applied only when both
        /// components are non-zero, so a size of (0, 720) leaves the current size unchanged.
        /// Settings are always applied and default to WebViewBlitSurface.DefaultSettings unless the
        /// constructor supplied them.
        /// </summary>
        protected override void SetInitParameters(object parameters)
        {
            if (parameters == null)
            {
                return;
            }

            if (parameters is not InitParameters initParameters)
            {
                Debug.LogError("BaseMediaWebView::SetInitParameters: Invalid parameter type!");
                return;
            }

            if (!string.IsNullOrEmpty(initParameters.Url))
            {
                initUrl = initParameters.Url;
            }

            if (initParameters.Size.x != 0 && initParameters.Size.y != 0)
            {
                SetSize(initParameters.Size);
            }

            settings = initParameters.Settings;
            canvasWebViewPrefab.SetOptionsForInitialization(initParameters.Options);
        }

        protected override void DestroyInternal()
        {
            Destroy(gameObject);
        }

        public override MediaObjectType GetMediaObjectType()
        {
            return MediaObjectType.Web;
        }
        #endregion

        #region Exposed Methods
        /// <summary>
        /// Each constructor fills only some members; Url stays a public field, so it can also be
        /// set after construction.
        /// </summary>
        public class InitParameters
        {
            public string Url;
            public Vector2Int Size { get; private set; }
            public WebViewOptions Options { get; private set; }
            public WebViewBlitSurface.Settings Settings { get; private set; } = WebViewBlitSurface.DefaultSettings;

            public InitParameters(string url)
            {
                Url = url;
            }
            
            public InitParameters(WebViewOptions options)
            {
                Options = options;
            }

            public InitParameters(Vector2Int size)
            {
                Size = size;
            }
            
            public InitParameters(Vector2Int size, WebViewBlitSurface.Settings settings)
            {
                Size = size;
                Settings = settings;
            }
        }

        /// <summary>
        /// Routes through the url setter, so _url is cached even when no view is live and is reused
        /// by a restore.
        /// </summary>
        public void LoadUrl(string url)
        {
            this.url = url;
        }

        public void SetSize(Vector2Int size)
        {
            this.size = size;
        }
        public void SetSize(int width, int height)
        {
            SetSize(new Vector2Int(width, height));
        }

        public void SetCullingCanvas(Canvas cullingCanvas)
        {
            this.cullingCanvas = cullingCanvas;
        }
        
        public void SetDragMode(DragMode dragMode)
        {
            this.dragMode = dragMode;
        }
        
        public void SetDownloadsEnabled(bool downloadsEnabled)
        {
            this.downloadsEnabled = downloadsEnabled;
        }
        
        public void SetAlwaysEnabled(bool alwaysEnabled)
        {
            this.AlwaysEnabled = alwaysEnabled;
        }

        public void SetUserAgent(bool mobileUserAgent)
        {
            this.mobileUserAgent = mobileUserAgent;
        }
        
        public void SetFocused(bool focused)
        {
            if (TryGetIWebView(out iWebView))
            {
                iWebView.SetFocused(focused);
            }
        }
        
        public void GoBack()
        {
            if (TryGetIWebView(out iWebView))
            {
                iWebView.GoBack();
            }
        }
        
        public void GoForward()
        {
            if (TryGetIWebView(out iWebView))
            {
                iWebView.GoForward();
            }
        }
        
        public void Reload()
        {
            if (TryGetIWebView(out iWebView))
            {
                iWebView.Reload();
            }
        }

        public void SendKey(string key)
        {
            if (TryGetIWebView(out iWebView))
            {
                iWebView.SendKey(key);
            }   
        }

        public void Copy()
        {
            if (TryGetIWebView(out iWebView))
            {
                iWebView.Copy();
            }
        }
        
        public void Cut()
        {
            if (TryGetIWebView(out iWebView))
            {
                iWebView.Cut();
            }
        }
        
        public void SelectAll()
        {
            if (TryGetIWebView(out iWebView))
            {
                iWebView.SelectAll();
            }
        }
        
        public void SetPointerDown(Vector2 point, PointerOptions options)
        {
            if (TryGetIWebView(out iWebView))
            {
                (iWebView as StandaloneWebView).PointerDown(point, options);
            }
        }
        
        public void SetPointerUp(Vector2 point, PointerOptions options)
        {
            if (TryGetIWebView(out iWebView))
            {
                (iWebView as StandaloneWebView).PointerUp(point, options);
            }
        }
        
        /// <summary>
        /// Returns an already completed false task when there is no live view.
        /// </summary>
        public Task<bool> CanGoBack()
        {
            if (TryGetIWebView(out iWebView))
            {
                return iWebView.CanGoBack();
            }
            
            return Task.FromResult(false);
        }
        
        public Task<bool> CanGoForward()
        {
            if (TryGetIWebView(out iWebView))
            {
                return iWebView.CanGoForward();
            }
            
            return Task.FromResult(false);
        }
        
        public void SetRestoreUrl(string restoreUrl)
        {
            this.restoreUrl = restoreUrl;
        }
        
        public void SetRestoreOnTermination(bool restoreOnTermination)
        {
            this.restoreOnTermination = restoreOnTermination;
        }
        
        public void ZoomIn()
        {
            if (TryGetIWebView(out iWebView))
            {
                iWebView.ZoomIn();
            }
        }
        
        public void ZoomOut()
        {
            if (TryGetIWebView(out iWebView))
            {
                iWebView.ZoomOut();
            }
        }
        
        public void PostMessage(string message)
        {
            if (TryGetIWebView(out iWebView))
            {
                iWebView.PostMessage(message);
            }
        }
        
        public void ExecuteJavaScript(string javaScript)
        {
            if (TryGetIWebView(out iWebView))
            {
                iWebView.ExecuteJavaScript(javaScript);
            }
        }
        
        /// <summary>
        /// Returns an empty byte array when there is no live view.
        /// </summary>
        public Task<byte[]> CaptureScreenshot()
        {
            if (TryGetIWebView(out iWebView))
            {
                return iWebView.CaptureScreenshot();
            }
            
            return Task.FromResult(new byte[0]);
        }
        
        /// <summary>
        /// The texture and material both come from the blit system entry for the current view; both
        /// return null when there is no live view.
        /// </summary>
        public Texture GetTexture()
        {
            if (TryGetIWebView(out iWebView))
            {
                return WebViewBlitSystem.GetBlitTexture(iWebView);
            }

            return null;
        }
        
        public Material GetMaterial()
        {
            if (TryGetIWebView(out iWebView))
            {
                return WebViewBlitSystem.GetBlitMaterial(iWebView);
            }

            return null;
        }

        /// <summary>
        /// Returns early if the given transform already carries the current forwarder. Otherwise
        /// the current forwarder is destroyed. A new one is reused or added only when both
        /// arguments are non-null, and it is pointed at the detector; passing a null canvas or
        /// transform clears input forwarding. The transform is stored either way for a later
        /// restore.
        /// </summary>
        public void SetInput(Canvas inputCanvas, RectTransform inputRectTransform)
        {
            if (inputRectTransform != null)
            {
                CanvasInputForwarder tmpForwarder = inputRectTransform.GetComponent<CanvasInputForwarder>();
                if (tmpForwarder != null)
                {
                    if (tmpForwarder == forwarder)
                    {
                        return;
                    }
                }
            }
            
            Destroy(forwarder);

            if (inputCanvas != null && inputRectTransform != null)
            {
                forwarder = inputRectTransform.GetComponent<CanvasInputForwarder>();
                if (forwarder == null)
                {
                    forwarder = inputRectTransform.gameObject.AddComponent<CanvasInputForwarder>();
                }
                forwarder.SetTarget(instance.Detector);
            }
            else
            {
                forwarder = null;
            }

            this.inputRectTransform = inputRectTransform;
        }

        /// <summary>
        /// Returns a fresh snapshot of the current URL and title, plus whether MediaManager reports
        /// this object's Id as being presented.
        /// </summary>
        public WebviewState GetState()
        {
            return new WebviewState()
            {
                url = _url,
                title = Title,
                sharing = MediaManager.IsPresenting(Id)
            };
        }
        #endregion
        
        #region Internal Methods

        /// <summary>
        /// Returns the field directly without the liveness check, so the result may be null or a
        /// disposed view.
        /// </summary>
        public IWebView GetIWebView()
        {
            return iWebView;
        }
        
        #endregion
    }
}
