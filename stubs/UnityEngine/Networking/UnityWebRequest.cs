// Stand-in of the engine's UnityWebRequest: hands the request on to HttpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient s_http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        readonly Dictionary<string, string> _responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource _abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation _op;
        long _received, _expected;

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbDELETE = "DELETE";

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(),
                new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });
            return r;
        }

        public static UnityWebRequest Put(string uri, string bodyData)
            => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(bodyData ?? "")));

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        /// <summary>Seconds; 0 waits without limit.</summary>
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }
        public float downloadProgress => isDone ? 1f : _expected > 0 ? (float)Interlocked.Read(ref _received) / _expected : 0f;
        public float uploadProgress => isDone ? 1f : 0f;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref _received);

        public void SetRequestHeader(string name, string value) => _headers[name] = value;
        public string GetRequestHeader(string name) => _headers.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) { lock (_responseHeaders) return _responseHeaders.TryGetValue(name, out var v) ? v : null; }
        public Dictionary<string, string> GetResponseHeaders() { lock (_responseHeaders) return new Dictionary<string, string>(_responseHeaders); }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) return _op;
            return _op = new UnityWebRequestAsyncOperation(this, Run());
        }

        public void Abort() => _abort.Cancel();

        async Task Run()
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                    if (!string.IsNullOrEmpty(uploadHandler.contentType))
                        request.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var h in _headers)
                    if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null)
                    {
                        request.Content.Headers.Remove(h.Key);
                        request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }

                using var response = await s_http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                lock (_responseHeaders)
                {
                    foreach (var h in response.Headers) _responseHeaders[h.Key] = string.Join(", ", h.Value);
                    foreach (var h in response.Content.Headers) _responseHeaders[h.Key] = string.Join(", ", h.Value);
                }
                _expected = response.Content.Headers.ContentLength ?? 0;
                downloadHandler?.Begin();
                using (var body = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false))
                {
                    var buffer = new byte[81920];
                    int n;
                    while ((n = await body.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false)) > 0)
                    {
                        downloadHandler?.Receive(buffer, n);
                        Interlocked.Add(ref _received, n);
                    }
                }
                downloadHandler?.Complete(true);
                if (response.IsSuccessStatusCode) result = Result.Success;
                else { result = Result.ProtocolError; error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}"; }
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException || e is IOException || e is UriFormatException || e is InvalidOperationException)
            {
                downloadHandler?.Complete(false);
                result = Result.ConnectionError;
                error = e is OperationCanceledException ? (_abort.IsCancellationRequested ? "Request aborted" : "Request timeout") : e.Message;
            }
            finally
            {
                isDone = true;
            }
        }

        public void Dispose()
        {
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            _abort.Dispose();
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly Task _task;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request, Task task)
        {
            webRequest = request;
            _task = task;
        }

        public UnityWebRequest webRequest { get; }
        public override bool isDone { get => _task.IsCompleted; protected set { } }
        public override float progress => webRequest.downloadProgress;

        /// <summary>Awaiting comes back on the awaiting code's context (the frame loop inside a frame).</summary>
        public TaskAwaiter GetAwaiter() => _task.GetAwaiter();
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public abstract class DownloadHandler : IDisposable
    {
        public virtual byte[] data => null;
        public virtual string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
        public bool isDone { get; private set; }
        public string error { get; protected set; }

        internal virtual void Begin() { }
        internal abstract void Receive(byte[] buffer, int count);
        internal virtual void Complete(bool ok) => isDone = true;
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream _stream = new MemoryStream();
        public override byte[] data { get { lock (_stream) return _stream.ToArray(); } }
        internal override void Receive(byte[] buffer, int count) { lock (_stream) _stream.Write(buffer, 0, count); }
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string _path;
        FileStream _file;

        public DownloadHandlerFile(string path) { _path = path; }
        public DownloadHandlerFile(string path, bool append) { _path = path; }

        public bool removeFileOnAbort { get; set; }

        internal override void Begin()
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            _file = new FileStream(_path, FileMode.Create, FileAccess.Write);
        }

        internal override void Receive(byte[] buffer, int count) => _file?.Write(buffer, 0, count);

        internal override void Complete(bool ok)
        {
            _file?.Dispose();
            _file = null;
            if (!ok && removeFileOnAbort && File.Exists(_path)) File.Delete(_path);
            base.Complete(ok);
        }

        public override void Dispose() { _file?.Dispose(); _file = null; }
    }
}
