// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP(S) through System.Net.Http and
// file:// URLs read from disk. The transfer runs on a worker task; isDone, responseCode, the
// response headers and the byte counters change from there, and callers poll them on the main
// thread (a coroutine yielding the operation resumes once isDone is true).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbCREATE = "CREATE";
        public const string kHttpVerbDELETE = "DELETE";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 32,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(30),
        })
        { Timeout = Timeout.InfiniteTimeSpan };

        private readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> m_ResponseHeaders;
        private readonly object m_Lock = new object();
        private CancellationTokenSource m_Cancel;
        private UnityWebRequestAsyncOperation m_Operation;
        private volatile bool m_IsDone;
        private volatile bool m_Aborted;
        private long m_ResponseCode;
        private long m_DownloadedBytes, m_UploadedBytes, m_ExpectedDownload = -1, m_ExpectedUpload;
        private Result m_Result = Result.InProgress;
        private string m_Error;
        private bool m_Sent, m_Disposed;

        public UnityWebRequest() : this((string)null, kHttpVerbGET) { }
        public UnityWebRequest(string url) : this(url, kHttpVerbGET) { }
        public UnityWebRequest(Uri uri) : this(uri?.OriginalString, kHttpVerbGET) { }
        public UnityWebRequest(Uri uri, string method) : this(uri?.OriginalString, method) { }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method ?? kHttpVerbGET;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }

        public Uri uri
        {
            get => string.IsNullOrEmpty(url) ? null : new Uri(url, UriKind.RelativeOrAbsolute);
            set => url = value?.OriginalString;
        }

        public string method { get; set; }
        /// <summary>Seconds for the whole transfer; 0 means no limit.</summary>
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public bool useHttpContinue { get; set; } = true;
        public bool chunkedTransfer { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;

        public bool isDone => m_IsDone;
        public bool isModifiable => !m_Sent;
        public long responseCode => Interlocked.Read(ref m_ResponseCode);
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref m_DownloadedBytes);
        public ulong uploadedBytes => (ulong)Interlocked.Read(ref m_UploadedBytes);

        public Result result
        {
            get { lock (m_Lock) return m_IsDone ? m_Result : Result.InProgress; }
        }

        public string error
        {
            get { lock (m_Lock) return m_Error; }
        }

        [Obsolete] public bool isNetworkError => result == Result.ConnectionError;
        [Obsolete] public bool isHttpError => result == Result.ProtocolError;

        public float downloadProgress
        {
            get
            {
                if (!m_Sent) return -1f;
                if (m_IsDone) return 1f;
                long expected = Interlocked.Read(ref m_ExpectedDownload);
                return expected > 0 ? Math.Min(1f, Interlocked.Read(ref m_DownloadedBytes) / (float)expected) : 0f;
            }
        }

        public float uploadProgress
        {
            get
            {
                if (!m_Sent) return -1f;
                if (m_IsDone) return 1f;
                long expected = Interlocked.Read(ref m_ExpectedUpload);
                return expected > 0 ? Math.Min(1f, Interlocked.Read(ref m_UploadedBytes) / (float)expected) : 1f;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            if (value == null) throw new ArgumentException("Cannot set a Request header with a null value");
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot modify headers");
            m_RequestHeaders[name] = value;
        }

        public string GetRequestHeader(string name) => m_RequestHeaders.TryGetValue(name, out var v) ? v : null;

        public string GetResponseHeader(string name)
        {
            lock (m_Lock) return m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out var v) ? v : null;
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            lock (m_Lock) return m_ResponseHeaders == null ? null : new Dictionary<string, string>(m_ResponseHeaders, StringComparer.OrdinalIgnoreCase);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin request");
            m_Sent = true;
            m_Operation = new UnityWebRequestAsyncOperation(this);
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Uri target = null;
            try { target = new Uri(url, UriKind.Absolute); }
            catch (Exception) { }
            if (target == null || (target.Scheme != "http" && target.Scheme != "https" && target.Scheme != "file"))
            {
                Finish(Result.ConnectionError, "Cannot resolve destination host");
                return m_Operation;
            }
            if (target.IsFile) Task.Run(() => RunFile(target));
            else Task.Run(() => RunHttp(target));
            return m_Operation;
        }

        public void Abort()
        {
            if (!m_Sent || m_IsDone) return;
            m_Aborted = true;
            try { m_Cancel?.Cancel(); } catch (ObjectDisposedException) { }
            FinishCanceled();
        }

        public void Dispose()
        {
            if (m_Disposed) return;
            m_Disposed = true;
            Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
            if (disposeCertificateHandlerOnDispose) certificateHandler?.Dispose();
        }

        private void RunFile(Uri target)
        {
            try
            {
                string path = target.LocalPath;
                if (!File.Exists(path))
                {
                    Finish(Result.ConnectionError, "Cannot connect to destination host");
                    return;
                }
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    Interlocked.Exchange(ref m_ExpectedDownload, stream.Length);
                    downloadHandler?.OnContentLength((ulong)stream.Length);
                    if (!method.Equals(kHttpVerbHEAD, StringComparison.OrdinalIgnoreCase)) Pump(stream);
                }
                Interlocked.Exchange(ref m_ResponseCode, 200);
                Complete();
            }
            catch (OperationCanceledException) { FinishCanceled(); }
            catch (Exception e) { Finish(Result.ConnectionError, e.Message); }
        }

        private async Task RunHttp(Uri target)
        {
            CancellationToken token = m_Cancel.Token;
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), target);
                if (uploadHandler != null)
                {
                    var content = new UploadContent(this, uploadHandler);
                    string type = uploadHandler.contentType;
                    if (!string.IsNullOrEmpty(type)) content.Headers.TryAddWithoutValidation("Content-Type", type);
                    Interlocked.Exchange(ref m_ExpectedUpload, uploadHandler.Length);
                    message.Content = content;
                }
                foreach (var kv in m_RequestHeaders)
                {
                    if (message.Content != null && kv.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                    {
                        message.Content.Headers.Remove(kv.Key);
                        message.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                    }
                    else if (!message.Headers.TryAddWithoutValidation(kv.Key, kv.Value) && message.Content != null)
                        message.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                }
                if (!useHttpContinue) message.Headers.ExpectContinue = false;

                using HttpResponseMessage response = await s_Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in response.Headers) headers[h.Key] = string.Join(", ", h.Value);
                foreach (var h in response.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
                long? length = response.Content.Headers.ContentLength;
                lock (m_Lock) m_ResponseHeaders = headers;
                Interlocked.Exchange(ref m_ExpectedDownload, length ?? -1);
                Interlocked.Exchange(ref m_ResponseCode, (long)response.StatusCode);
                if (length.HasValue) downloadHandler?.OnContentLength((ulong)length.Value);

                if (!method.Equals(kHttpVerbHEAD, StringComparison.OrdinalIgnoreCase))
                {
                    using Stream body = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                    await PumpAsync(body, token).ConfigureAwait(false);
                }

                int code = (int)response.StatusCode;
                if (code >= 400)
                {
                    downloadHandler?.OnComplete();
                    Finish(Result.ProtocolError, "HTTP/" + response.Version.ToString(2) + " " + code + " " + response.ReasonPhrase);
                }
                else Complete();
            }
            catch (OperationCanceledException) { FinishCanceled(); }
            catch (HttpRequestException e) { Finish(Result.ConnectionError, e.InnerException is IOException ? "Cannot connect to destination host: " + e.Message : "Cannot connect to destination host"); }
            catch (Exception e) { Finish(Result.ConnectionError, e.Message); }
        }

        private void Pump(Stream body)
        {
            var buffer = new byte[81920];
            int n;
            while ((n = body.Read(buffer, 0, buffer.Length)) > 0)
            {
                m_Cancel.Token.ThrowIfCancellationRequested();
                Deliver(buffer, n);
            }
        }

        private async Task PumpAsync(Stream body, CancellationToken token)
        {
            var buffer = new byte[81920];
            int n;
            while ((n = await body.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                Deliver(buffer, n);
        }

        private void Deliver(byte[] buffer, int n)
        {
            if (downloadHandler != null && !downloadHandler.OnData(buffer, n))
                throw new OperationCanceledException();
            Interlocked.Add(ref m_DownloadedBytes, n);
        }

        internal void AddUploaded(long n) => Interlocked.Add(ref m_UploadedBytes, n);

        private void Complete()
        {
            string failure = downloadHandler?.OnComplete();
            if (failure != null) Finish(Result.DataProcessingError, failure);
            else Finish(Result.Success, null);
        }

        private void FinishCanceled()
        {
            if (m_IsDone) return;
            if (m_Aborted)
            {
                downloadHandler?.OnAbort();
                Finish(Result.ConnectionError, "Request aborted");
            }
            else if (m_Cancel.IsCancellationRequested)
            {
                downloadHandler?.OnAbort();
                Finish(Result.ConnectionError, "Request timeout");
            }
            else
            {
                downloadHandler?.OnAbort();
                Finish(Result.DataProcessingError, "Download handler refused the data");
            }
        }

        private void Finish(Result r, string err)
        {
            lock (m_Lock)
            {
                if (m_IsDone) return;
                m_Result = r;
                m_Error = err;
                m_IsDone = true;
            }
            m_Operation?.MarkDone();
        }

        // ----- short forms ------------------------------------------------------------------

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public static UnityWebRequest Get(Uri uri) => Get(uri.OriginalString);

        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);

        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);

        public static UnityWebRequest Put(string uri, byte[] bodyData) =>
            new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));

        public static UnityWebRequest Put(string uri, string bodyData) =>
            Put(uri, System.Text.Encoding.UTF8.GetBytes(bodyData ?? ""));

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var up = new UploadHandlerRaw(string.IsNullOrEmpty(postData) ? null : System.Text.Encoding.UTF8.GetBytes(postData));
            up.contentType = contentType;
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), up);
        }

        public static UnityWebRequest PostWwwForm(string uri, string form) =>
            Post(uri, form, "application/x-www-form-urlencoded");

        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s);
        public static string UnEscapeURL(string s) => s == null ? null : Uri.UnescapeDataString(s.Replace('+', ' '));

        // HttpContent that streams the upload handler's bytes and counts what was sent.
        private sealed class UploadContent : HttpContent
        {
            private readonly UnityWebRequest m_Request;
            private readonly UploadHandler m_Handler;

            public UploadContent(UnityWebRequest request, UploadHandler handler)
            {
                m_Request = request;
                m_Handler = handler;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                using Stream source = m_Handler.OpenRead();
                var buffer = new byte[65536];
                int n;
                while ((n = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    await stream.WriteAsync(buffer, 0, n).ConfigureAwait(false);
                    m_Request.AddUploaded(n);
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                length = m_Handler.Length;
                return length >= 0;
            }
        }
    }

    public class CertificateHandler : IDisposable
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
        public void Dispose() { }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>The operation of a sent request; it completes when the request has finished.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }

        public UnityWebRequest webRequest { get; internal set; }

        internal void MarkDone() => Complete();
    }
}
