// Stand-in for Unity: the UnityWebRequest part of the engine surface the game calls (UnityEngine and its packages can't be had here).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class DownloadHandler
    {
        internal byte[] data;
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
    }
    public sealed partial class DownloadHandlerBuffer : DownloadHandler
    {
    }
    /// <summary>An HTTP request sent on a background task with HttpClient; its operation is done when the answer is in.</summary>
    public partial class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly string url, method;
        readonly List<KeyValuePair<string, string>> headers = new();
        readonly CancellationTokenSource abort = new();
        Result state;
        string failure;
        long code;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public UnityWebRequest.Result result => state;
        public string error => failure;
        public long responseCode => code;
        public void SetRequestHeader(string name, string value) => headers.Add(new(name, value));
        public void Dispose() => abort.Cancel();

        /// <summary>
        /// Calling this twice starts a second request in this stub, where Unity throws
        /// InvalidOperationException for a request that was already sent.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(Send).ContinueWith(_ => operation.done = true);
            return operation;
        }

        async Task Send()
        {
            using var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler is UploadHandlerRaw raw) request.Content = new ByteArrayContent(raw.data);
            foreach (var (name, value) in headers)
                if (!request.Headers.TryAddWithoutValidation(name, value))
                    request.Content?.Headers.TryAddWithoutValidation(name, value);
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(abort.Token);
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using var response = await client.SendAsync(request, cancel.Token);
                code = (long)response.StatusCode;
                if (downloadHandler != null) downloadHandler.data = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                state = code >= 400 ? Result.ProtocolError : Result.Success;
                if (code >= 400) failure = $"HTTP/1.1 {code} {response.ReasonPhrase}";
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
            {
                state = Result.ConnectionError;
                failure = abort.IsCancellationRequested ? "Request aborted" : e is OperationCanceledException ? "Request timeout" : e.Message;
            }
        }

        public enum Result
        {
            InProgress=0,
            Success=1,
            ConnectionError=2,
            ProtocolError=3,
        }
    }
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal volatile bool done;
        internal override bool isDone => done;
    }
    public partial class UploadHandler
    {
    }
    public sealed partial class UploadHandlerRaw : UploadHandler
    {
        internal readonly byte[] data;
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
