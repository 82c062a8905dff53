// Stand-in for the Unity engine: UnityWebRequest and its handlers over HttpClient, with the DORSATOR_HOST_MAP host map.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// The request runs on the thread pool; isDone, result, responseCode, error and the handler's
    /// data are published on the main thread: when a poll of isDone sees the finished task, or when
    /// the completion posted to the SynchronizationContext captured at SendWebRequest runs, whichever
    /// comes first.
    /// A URL whose host is a key of DORSATOR_HOST_MAP ("host=http://127.0.0.1:PORT,...") is sent to
    /// that base instead (path and query kept, the mapped base's path prefixed); the original host
    /// goes along as X-Forwarded-Host. Other hosts are tried as they are.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public const string kHttpVerbGET = "GET", kHttpVerbHEAD = "HEAD";

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        CancellationTokenSource cancel;
        Task<Outcome> task;
        UnityWebRequestAsyncOperation operation;
        bool aborted, finished, disposed;

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>
        /// The certificate handler is never consulted during the request in this stub, unlike
        /// Unity, which calls it to validate the server certificate.
        /// </summary>
        public CertificateHandler certificateHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;
        /// <summary>Seconds; 0 means no timeout.</summary>
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get { Poll(); return finished; } }
        public bool isModifiable => task == null;

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public static string EscapeURL(string s) => s == null ? throw new ArgumentNullException(nameof(s)) : WebUtility.UrlEncode(s);

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            if (value == null) throw new ArgumentException("Cannot set a Request header with a null");
            if (!isModifiable) throw new InvalidOperationException("UnityWebRequest has already been sent and its request headers cannot be altered");
            requestHeaders[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin sending the request again");
            operation = new UnityWebRequestAsyncOperation(this);
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            var token = cancel.Token;
            var context = SynchronizationContext.Current;
            task = Task.Run(() => Run(token));
            task.ContinueWith(_ =>
            {
                if (context != null) context.Post(__ => Poll(), null);
            }, TaskScheduler.Default);
            return operation;
        }

        public void Abort()
        {
            if (task == null || finished) return;
            aborted = true;
            try { cancel?.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
            if (disposeCertificateHandlerOnDispose) certificateHandler?.Dispose();
        }

        // Publishes the outcome once the worker task is over (main thread).
        void Poll()
        {
            if (finished || task == null || !task.IsCompleted) return;
            finished = true;
            Outcome o = task.Status == TaskStatus.RanToCompletion ? task.Result
                : new Outcome { result = Result.ConnectionError, error = task.Exception?.GetBaseException().Message ?? "Request failed" };
            result = o.result;
            error = o.error;
            responseCode = o.code;
            cancel?.Dispose();
            cancel = null;
            operation.Finish();
        }

        sealed class Outcome
        {
            public Result result;
            public string error;
            public long code;
        }

        static readonly HttpClient follow = new HttpClient(new SocketsHttpHandler
        { AllowAutoRedirect = true, MaxAutomaticRedirections = 32, ConnectTimeout = TimeSpan.FromSeconds(10) })
        { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        static readonly HttpClient noFollow = new HttpClient(new SocketsHttpHandler
        { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(10) })
        { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        /// <summary>The address a URL is really sent to under DORSATOR_HOST_MAP (the URL itself when its host is not mapped).</summary>
        public static Uri MapUrl(Uri original)
        {
            string map = Environment.GetEnvironmentVariable("DORSATOR_HOST_MAP");
            if (string.IsNullOrWhiteSpace(map) || original == null || !original.IsAbsoluteUri) return original;
            foreach (string entry in map.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0) continue;
                string host = entry.Substring(0, eq).Trim();
                if (!string.Equals(host, original.Host, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(host, original.Authority, StringComparison.OrdinalIgnoreCase)) continue;
                if (!Uri.TryCreate(entry.Substring(eq + 1).Trim(), UriKind.Absolute, out Uri target)) continue;
                string prefix = target.AbsolutePath.TrimEnd('/');
                return new Uri(target.GetLeftPart(UriPartial.Authority) + prefix + original.PathAndQuery);
            }
            return original;
        }

        async Task<Outcome> Run(CancellationToken token)
        {
            var o = new Outcome();
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri original) ||
                    (original.Scheme != Uri.UriSchemeHttp && original.Scheme != Uri.UriSchemeHttps && original.Scheme != Uri.UriSchemeFile))
                    return new Outcome { result = Result.ConnectionError, error = "Cannot resolve destination host" };
                if (original.IsFile) return await RunFile(original, o, token);
                Uri target = MapUrl(original);
                // The upload handler is never read, so no request body is sent, unlike Unity,
                // which sends the upload handler's data with the request.
                using var message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), target);
                if (target != original) message.Headers.TryAddWithoutValidation("X-Forwarded-Host", original.Authority);
                foreach (var h in requestHeaders)
                {
                    if (message.Headers.TryAddWithoutValidation(h.Key, h.Value)) continue;
                    if (message.Content == null) message.Content = new ByteArrayContent(Array.Empty<byte>());
                    message.Content.Headers.Remove(h.Key);
                    message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                // Any redirectLimit above zero follows up to 32 redirects in this stub, because
                // the follow client's limit is fixed, whereas Unity stops after the number of
                // redirects set.
                var client = redirectLimit > 0 ? follow : noFollow;
                using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
                o.code = (long)response.StatusCode;
                if (downloadHandler != null && method != kHttpVerbHEAD)
                {
                    long? length = response.Content.Headers.ContentLength;
                    if (length.HasValue) downloadHandler.OnContentLength((ulong)length.Value);
                    using Stream body = await response.Content.ReadAsStreamAsync(token);
                    if (!await Pump(body, o, token)) return o;
                }
                downloadHandler?.OnComplete();
                o.result = o.code >= 400 ? Result.ProtocolError : Result.Success;
                if (o.code >= 400) o.error = "HTTP/1.1 " + o.code + " " + response.ReasonPhrase;
                else if (o.code >= 300 && redirectLimit <= 0) { o.result = Result.ConnectionError; o.error = "Redirect limit exceeded"; }
            }
            catch (OperationCanceledException)
            {
                o.result = Result.ConnectionError;
                o.error = aborted ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException e)
            {
                o.result = Result.ConnectionError;
                o.error = e.InnerException is System.Net.Sockets.SocketException se &&
                          se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                    ? "Cannot resolve destination host" : "Cannot connect to destination host";
            }
            catch (Exception e)
            {
                o.result = Result.ConnectionError;
                o.error = e.Message;
            }
            return o;
        }

        async Task<Outcome> RunFile(Uri file, Outcome o, CancellationToken token)
        {
            if (!File.Exists(file.LocalPath)) return new Outcome { result = Result.ConnectionError, error = "Cannot connect to destination host" };
            o.code = 0;
            if (downloadHandler != null)
            {
                downloadHandler.OnContentLength((ulong)new FileInfo(file.LocalPath).Length);
                using Stream body = File.OpenRead(file.LocalPath);
                if (!await Pump(body, o, token)) return o;
                downloadHandler.OnComplete();
            }
            o.result = Result.Success;
            return o;
        }

        // Feeds the body to the download handler; false when the handler refused data.
        async Task<bool> Pump(Stream body, Outcome o, CancellationToken token)
        {
            byte[] buffer = new byte[downloadHandler.ChunkSize];
            int n;
            while ((n = await body.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                if (!downloadHandler.OnData(buffer, n))
                {
                    o.result = Result.DataProcessingError;
                    o.error = "Data Processing Error, see Download Handler error";
                    return false;
                }
            }
            return true;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        /// <summary>Polls the request first, so a finished transfer is seen without waiting for the frame pump.</summary>
        public new bool isDone { get { _ = webRequest.isDone; return base.isDone; } }
        internal void Finish() => MarkDone();
    }

    public abstract class DownloadHandler : IDisposable
    {
        public bool isDone { get; private set; }
        public byte[] data => GetData();
        public string text => GetText();

        protected virtual byte[] GetData() => null;
        protected virtual string GetText()
        {
            byte[] bytes = GetData();
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        protected virtual void ReceiveContentLengthHeader(ulong contentLength) { }
        protected virtual void CompleteContent() { }
        public virtual void Dispose() { }

        internal virtual int ChunkSize => 64 * 1024;
        internal bool OnData(byte[] bytes, int length) => ReceiveData(bytes, length);
        internal void OnContentLength(ulong length) => ReceiveContentLengthHeader(length);
        internal void OnComplete() { isDone = true; CompleteContent(); }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream buffer = new MemoryStream();
        protected override bool ReceiveData(byte[] data, int dataLength) { lock (buffer) buffer.Write(data, 0, dataLength); return true; }
        protected override byte[] GetData() { lock (buffer) return buffer.ToArray(); }
    }

    public class DownloadHandlerScript : DownloadHandler
    {
        readonly int chunk;
        public DownloadHandlerScript() { chunk = 64 * 1024; }
        public DownloadHandlerScript(byte[] preallocatedBuffer) { chunk = Math.Max(1, preallocatedBuffer?.Length ?? 64 * 1024); }
        internal override int ChunkSize => chunk;
    }

    /// <summary>Keeps the bytes; the Texture2D is decoded (Texture2D.LoadImage) on first use of <c>texture</c>.</summary>
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        readonly MemoryStream buffer = new MemoryStream();
        Texture2D decoded;
        bool tried;
        protected override bool ReceiveData(byte[] data, int dataLength) { lock (buffer) buffer.Write(data, 0, dataLength); return true; }
        protected override byte[] GetData() { lock (buffer) return buffer.ToArray(); }
        public Texture2D texture
        {
            get
            {
                if (tried || !isDone) return decoded;
                tried = true;
                var t = new Texture2D(2, 2);
                if (t.LoadImage(GetData())) decoded = t;
                else Object.Destroy(t);
                return decoded;
            }
        }
        public static Texture2D GetContent(UnityWebRequest www)
        {
            if (!(www?.downloadHandler is DownloadHandlerTexture h))
                throw new InvalidOperationException("The request does not have a DownloadHandlerTexture");
            return h.texture;
        }
    }

    /// <summary>
    /// Unlike Unity's UploadHandler, this one carries no data or contentType.
    /// </summary>
    public abstract class UploadHandler : IDisposable
    {
        public virtual void Dispose() { }
    }

    public class CertificateHandler : IDisposable
    {
        public virtual void Dispose() { }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(), null);
    }
}
