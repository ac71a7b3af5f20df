// Stand-in for the Unity engine's UnityEngine.Networking (UnityWebRequest, download and upload handlers) over HttpClient,
// written from this program's calls only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => GetData();
        public string text => GetText();
        public bool isDone { get; internal set; }
        protected virtual byte[] GetData() => bytes;
        protected virtual string GetText() => bytes == null ? null : Encoding.UTF8.GetString(bytes);
        internal virtual void Receive(byte[] b) { bytes = b; isDone = true; }
        public virtual void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public DownloadHandlerFile(string path) => this.path = path;
        protected override byte[] GetData() => null;
        protected override string GetText() => null;
        /// <summary>
        /// The whole response is held in memory and written to the file in one go once it has
        /// arrived. Unity's file download handler writes to disk as data is received.
        /// </summary>
        internal override void Receive(byte[] b) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))); File.WriteAllBytes(path, b); isDone = true; }
    }
    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public string contentType { get; set; }
        public float progress { get; internal set; }
        public virtual void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) => payload = data; }
    public sealed class UploadHandlerFile : UploadHandler { internal readonly string path; public UploadHandlerFile(string filePath) => path = filePath; }

    public class UnityWebRequestAsyncOperation : AsyncOperation { public UnityWebRequest webRequest { get; internal set; } }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient client = new HttpClient(new HttpClientHandler
        {
            UseCookies = false, AllowAutoRedirect = true, MaxAutomaticRedirections = 32,
            ServerCertificateCustomValidationCallback = (m, c, ch, e) => e == System.Net.Security.SslPolicyErrors.None || (EngineLoop.TrustLoopbackCertificates && m.RequestUri.IsLoopback)
        }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        Task task; CancellationTokenSource cts; volatile bool done; Result res = Result.InProgress;

        public UnityWebRequest(string url, string method)
        {
            // As in the engine, a request is made on the main thread only.
            if (EngineLoop.mainThread != null && Thread.CurrentThread != EngineLoop.mainThread) throw new UnityException("Create can only be called from the main thread.");
            this.url = url; this.method = method;
        }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method) { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }
        public string url { get; set; }
        public string method { get; set; } = "GET";
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => done;
        public Result result => done ? res : Result.InProgress;
        public ulong downloadedBytes { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });
        public static string UnEscapeURL(string s) => s == null ? null : WebUtility.UrlDecode(s);

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            if (value == null) throw new ArgumentException("Cannot set a Request header with a null");
            // A header can be set with any name, even after SendWebRequest. Unity throws once the
            // request has been sent, and it rejects headers that it sets itself, such as
            // Content-Length or Host.
            requestHeaders[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin sending the request again");
            var op = new UnityWebRequestAsyncOperation { webRequest = this, poll = () => done };
            cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            task = Task.Run(Send); op.Track();
            return op;
        }
        async Task Send()
        {
            try
            {
                if (url != null && (url.StartsWith("file://") || Path.IsPathRooted(url)))
                {
                    var p = url.StartsWith("file://") ? new Uri(url).LocalPath : url;
                    if (!File.Exists(p)) { res = Result.ConnectionError; error = "Cannot connect to destination host"; return; }
                    var fb = await File.ReadAllBytesAsync(p, cts.Token); responseCode = 200; downloadedBytes = (ulong)fb.Length;
                    downloadHandler?.Receive(fb); res = Result.Success; return;
                }
                var req = new HttpRequestMessage(new HttpMethod(method), url);
                var body = uploadHandler is UploadHandlerFile uf ? await File.ReadAllBytesAsync(uf.path) : uploadHandler?.payload;
                if (uploadHandler != null)
                {
                    req.Content = new ByteArrayContent(body ?? Array.Empty<byte>());
                    req.Content.Headers.TryAddWithoutValidation("Content-Type", requestHeaders.TryGetValue("Content-Type", out var ct) ? ct : uploadHandler.contentType ?? "application/octet-stream");
                }
                foreach (var h in requestHeaders)
                    if (!h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && !req.Headers.TryAddWithoutValidation(h.Key, h.Value)) req.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using var resp = await client.SendAsync(req, cts.Token);
                var bytes = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                responseCode = (long)resp.StatusCode; downloadedBytes = (ulong)bytes.Length;
                responseHeaders = resp.Headers.Concat(resp.Content.Headers).GroupBy(h => h.Key).ToDictionary(g => g.Key, g => string.Join(", ", g.SelectMany(x => x.Value)));
                // Upload progress jumps straight from 0 to 1 once the response is in. Unity
                // reports it as the body is sent.
                if (uploadHandler != null) uploadHandler.progress = 1;
                try { downloadHandler?.Receive(bytes); }
                catch (Exception e) { error = e.Message; res = Result.DataProcessingError; return; }
                if (responseCode >= 400) { res = Result.ProtocolError; error = $"HTTP/1.1 {responseCode} {resp.ReasonPhrase}"; }
                else res = Result.Success;
            }
            catch (OperationCanceledException) { res = Result.ConnectionError; error = "Request timeout"; }
            catch (Exception e) when (e is HttpRequestException or IOException or UriFormatException or InvalidOperationException)
            {
                res = Result.ConnectionError; error = e is HttpRequestException { InnerException: System.Net.Sockets.SocketException } ? "Cannot connect to destination host" : e.Message;
            }
            finally { done = true; }
        }
        public void Dispose()
        {
            if (!done) cts?.Cancel();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }
}
