// Engine stand-in for UnityEngine.Networking.UnityWebRequest: the request runs on a background task, so isDone
// turns true while the main thread waits. http(s) goes through HttpClient; file:// and plain paths are read
// from disk (a query string is ignored there). A Range header is honoured for both.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        static readonly HttpClient sClient = new HttpClient();

        readonly Dictionary<string, string> mHeaders = new Dictionary<string, string>();
        readonly Dictionary<string, string> mResponseHeaders = new Dictionary<string, string>();
        readonly CancellationTokenSource mCancel = new CancellationTokenSource();
        volatile bool mDone;
        long mReceived;
        long mTotal;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;

        public bool isDone
        {
            get { return mDone; }
        }

        public bool isHttpError
        {
            get { return result == Result.ProtocolError; }
        }

        public bool isNetworkError
        {
            get { return result == Result.ConnectionError || result == Result.DataProcessingError; }
        }

        public ulong downloadedBytes
        {
            get { return (ulong)Interlocked.Read(ref mReceived); }
        }

        public float downloadProgress
        {
            get { return mDone ? 1f : mTotal > 0 ? (float)Interlocked.Read(ref mReceived) / mTotal : 0f; }
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            return mResponseHeaders;
        }

        public void SetRequestHeader(string name, string value)
        {
            mHeaders[name] = value;
        }

        /// <summary>
        /// Calling this a second time starts another background send of the same request, whereas
        /// Unity throws because a request can be sent only once.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation(this);
            Task.Run(Send);
            return operation;
        }

        public void Abort()
        {
            mCancel.Cancel();
        }

        public void Dispose()
        {
            Abort();
        }

        async Task Send()
        {
            try
            {
                if (url.Contains("://") && !url.StartsWith("file://"))
                {
                    await SendHttp().ConfigureAwait(false);
                }
                else
                {
                    ReadFile();
                }
            }
            catch (OperationCanceledException)
            {
                Finish(Result.ConnectionError, "Request aborted");
            }
            catch (HttpRequestException)
            {
                Finish(Result.ConnectionError, "Cannot connect to destination host");
            }
            catch (IOException e)
            {
                Finish(Result.DataProcessingError, e.Message);
            }
        }

        async Task SendHttp()
        {
            using (var request = new HttpRequestMessage(new HttpMethod(method), url))
            {
                foreach (var header in mHeaders)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using (var response = await sClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, mCancel.Token).ConfigureAwait(false))
                {
                    responseCode = (long)response.StatusCode;
                    foreach (var header in response.Headers.Concat(response.Content.Headers))
                    {
                        mResponseHeaders[header.Key] = string.Join(", ", header.Value);
                    }
                    mTotal = response.Content.Headers.ContentLength ?? 0;
                    var body = new MemoryStream();
                    using (Stream stream = await response.Content.ReadAsStreamAsync(mCancel.Token).ConfigureAwait(false))
                    {
                        var buffer = new byte[81920];
                        int n;
                        while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, mCancel.Token).ConfigureAwait(false)) > 0)
                        {
                            body.Write(buffer, 0, n);
                            Interlocked.Add(ref mReceived, n);
                        }
                    }
                    downloadHandler?.Receive(body.ToArray());
                    if (responseCode >= 400)
                    {
                        Finish(Result.ProtocolError, "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase);
                    }
                    else
                    {
                        Finish(Result.Success, null);
                    }
                }
            }
        }

        void ReadFile()
        {
            string path = url.StartsWith("file://") ? url.Substring(7) : url;
            int query = path.IndexOf('?');
            path = Uri.UnescapeDataString(query >= 0 ? path.Substring(0, query) : path);
            if (!File.Exists(path))
            {
                Finish(Result.ConnectionError, "Cannot connect to destination host");
                return;
            }
            byte[] bytes = File.ReadAllBytes(path);
            responseCode = 200;
            if (mHeaders.TryGetValue("Range", out string range) && range.StartsWith("bytes="))
            {
                string[] span = range.Substring(6).Split('-');
                long from = long.Parse(span[0]);
                long to = span[1].Length > 0 ? Math.Min(long.Parse(span[1]), bytes.Length - 1) : bytes.Length - 1;
                bytes = bytes.AsSpan((int)from, (int)Math.Max(0, to - from + 1)).ToArray();
                responseCode = 206;
            }
            mTotal = bytes.Length;
            mCancel.Token.ThrowIfCancellationRequested();
            downloadHandler?.Receive(bytes);
            Interlocked.Exchange(ref mReceived, bytes.Length);
            Finish(Result.Success, null);
        }

        void Finish(Result r, string message)
        {
            result = r;
            error = message;
            mDone = true;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) : base(null)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }

        public override bool isDone
        {
            get { return webRequest.isDone; }
        }

        internal override bool Poll()
        {
            return webRequest.isDone;
        }
    }

    public abstract class DownloadHandler : IDisposable
    {
        public virtual byte[] data
        {
            get { return null; }
        }

        public string text
        {
            get { return data == null ? null : System.Text.Encoding.UTF8.GetString(data); }
        }

        internal abstract void Receive(byte[] bytes);

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        byte[] mData;

        public override byte[] data
        {
            get { return mData; }
        }

        internal override void Receive(byte[] bytes)
        {
            mData = bytes;
        }
    }

    // writes what arrives to a file
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string mPath;

        public DownloadHandlerFile(string path)
        {
            mPath = path;
        }

        /// <summary>
        /// The whole body comes in one call after the download has finished, so the file appears
        /// only then and is written in full, whereas Unity's DownloadHandlerFile writes data to
        /// disk as it arrives.
        /// </summary>
        internal override void Receive(byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(mPath));
            File.WriteAllBytes(mPath, bytes);
        }
    }
}
