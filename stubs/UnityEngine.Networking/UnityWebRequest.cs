// Stand-in for Unity's UnityWebRequest (UnityEngine.Networking) over HttpClient for http, https and file URLs:
// the request runs on the thread pool; its operation is done once the whole answer is in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new();
        readonly CancellationTokenSource cancel = new();
        UnityWebRequestAsyncOperation operation;
        long received, expected = -1;

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => operation != null && operation.isDone;
        public float downloadProgress => isDone ? 1f : expected > 0 ? (float)Interlocked.Read(ref received) / expected : 0f;

        public UnityWebRequest(string url, string method = "GET") { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new(uri) { downloadHandler = new DownloadHandlerBuffer() };
        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent");
            return operation = new UnityWebRequestAsyncOperation(this, Task.Run(Run));
        }

        async Task Run()
        {
            try
            {
                if (timeout > 0) cancel.CancelAfter(timeout * 1000);
                byte[] data;
                if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    var path = url.Substring(7);
                    data = await File.ReadAllBytesAsync(File.Exists(path) ? path : new Uri(url).LocalPath, cancel.Token);
                    responseCode = 200;
                }
                else
                {
                    using var request = new HttpRequestMessage(new HttpMethod(method), url);
                    // Content headers such as Content-Type are refused by
                    // HttpRequestMessage.Headers, so TryAddWithoutValidation drops them without
                    // error, while Unity sends every header set.
                    foreach (var h in headers) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                    responseCode = (long)response.StatusCode;
                    expected = response.Content.Headers.ContentLength ?? -1;
                    using var body = await response.Content.ReadAsStreamAsync(cancel.Token);
                    var buffer = new MemoryStream();
                    var chunk = new byte[65536];
                    for (int n; (n = await body.ReadAsync(chunk, cancel.Token)) > 0; Interlocked.Add(ref received, n)) buffer.Write(chunk, 0, n);
                    data = buffer.ToArray();
                    if (responseCode >= 400) (result, error) = (Result.ProtocolError, $"HTTP/1.1 {responseCode} {response.ReasonPhrase}");
                }
                var failed = downloadHandler?.Receive(data);
                if (result == Result.InProgress) (result, error) = failed == null ? (Result.Success, null) : (Result.DataProcessingError, failed);
            }
            catch (Exception e)
            {
                (result, error) = (Result.ConnectionError, cancel.IsCancellationRequested ? "Request aborted or timed out" : e.Message);
            }
        }

        public void Dispose()
        {
            cancel.Cancel();
            downloadHandler?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly Task task;
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request, Task task)
        {
            webRequest = request;
            this.task = task;
            // With no main-thread context installed RaiseCompleted is never called, while Unity
            // always raises completion on the main thread.
            task.ContinueWith(_ => Engine.MainThreadContext?.Post(__ => RaiseCompleted(), null));
        }
        public override bool isDone => task.IsCompleted;
        public override float progress => webRequest.downloadProgress;
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; private set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
        // Takes the received body; answers an error message when the data can't be processed.
        internal virtual string Receive(byte[] bytes) { data = bytes; return null; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }
}
