// Stand-in of the engine's UnityWebRequest: hands the request on to HttpClient.
using System;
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
        UnityWebRequestAsyncOperation _op;
        long _received, _expected;
        volatile bool _done;

        /// <summary>
        /// This enum has no DataProcessingError, which Unity's Result enum has.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        /// <summary>A GET whose body is kept in a DownloadHandlerBuffer.</summary>
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public string url { get; set; }
        public string method { get; set; }
        /// <summary>Seconds; 0 waits without limit.</summary>
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        /// <summary>Bytes received over the declared length (0 while unknown, 1 when done).</summary>
        public float downloadProgress => _done ? 1f : _expected > 0 ? (float)Interlocked.Read(ref _received) / _expected : 0f;

        /// <summary>
        /// A second call returns the same operation and does not send again, while Unity throws
        /// InvalidOperationException when a request that was already sent is sent again.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest() => _op ??= new UnityWebRequestAsyncOperation(Run());

        async Task Run()
        {
            using var cts = new CancellationTokenSource();
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                using var response = await s_http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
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
                else { result = Result.ProtocolError; error = $"HTTP/1.1 {(long)response.StatusCode} {response.ReasonPhrase}"; }
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException || e is IOException || e is UriFormatException || e is InvalidOperationException)
            {
                downloadHandler?.Complete(false);
                result = Result.ConnectionError;
                error = e is OperationCanceledException ? "Request timeout" : e.Message;
            }
            finally
            {
                _done = true;
            }
        }

        public void Dispose() => downloadHandler?.Dispose();
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly Task _task;

        internal UnityWebRequestAsyncOperation(Task task) { _task = task; }

        public override bool isDone => _task.IsCompleted;

        /// <summary>Awaiting comes back on the awaiting code's context (the frame loop inside a frame).</summary>
        public TaskAwaiter GetAwaiter() => _task.GetAwaiter();
    }

    public abstract class DownloadHandler : IDisposable
    {
        /// <summary>
        /// The base gives null, and DownloadHandlerFile keeps that null, while Unity's
        /// DownloadHandlerFile throws NotSupportedException when its text is read.
        /// </summary>
        public virtual string text => null;
        internal virtual void Begin() { }
        internal abstract void Receive(byte[] buffer, int count);
        internal virtual void Complete(bool ok) { }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream _stream = new MemoryStream();
        public override string text { get { lock (_stream) return System.Text.Encoding.UTF8.GetString(_stream.ToArray()); } }
        internal override void Receive(byte[] buffer, int count) { lock (_stream) _stream.Write(buffer, 0, count); }
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string _path;
        FileStream _file;

        public DownloadHandlerFile(string path) { _path = path; }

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
        }

        public override void Dispose() { _file?.Dispose(); _file = null; }
    }
}
