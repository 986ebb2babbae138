// Stand-in for the Unity engine (UnityEngine.Networking): UnityWebRequest.Get over HttpClient (and file paths), awaited by coroutines.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }

        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    /// <summary>A GET request; SendWebRequest runs it in the background and the operation is done when it ends.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        private static readonly HttpClient s_Client = new HttpClient();
        private readonly HttpRequestMessage m_Message;
        private readonly string m_Url;

        private UnityWebRequest(string url)
        {
            m_Url = url;
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                m_Message = new HttpRequestMessage(HttpMethod.Get, uri);
            }
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        /// <summary>Seconds before the request is given up (0: no limit).</summary>
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public void SetRequestHeader(string name, string value)
        {
            if (m_Message != null)
            {
                m_Message.Headers.TryAddWithoutValidation(name, value);
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation op = new UnityWebRequestAsyncOperation();
            // The request runs on a thread-pool thread, and result, error, the downloaded data and
            // the operation's isDone are all set from that thread, while Unity completes web
            // requests on the main thread during its frame update.
            Task.Run(async () =>
            {
                try
                {
                    if (m_Message == null)
                    {
                        string path = m_Url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(m_Url).LocalPath : m_Url;
                        downloadHandler.data = File.ReadAllBytes(path);
                        result = Result.Success;
                    }
                    else
                    {
                        using (System.Threading.CancellationTokenSource cts = timeout > 0
                            ? new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeout))
                            : new System.Threading.CancellationTokenSource())
                        using (HttpResponseMessage response = await s_Client.SendAsync(m_Message, cts.Token))
                        {
                            downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                            if (response.IsSuccessStatusCode)
                            {
                                result = Result.Success;
                            }
                            else
                            {
                                result = Result.ProtocolError;
                                error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    result = m_Message == null ? Result.DataProcessingError : Result.ConnectionError;
                    error = e.Message;
                }
                op.isDone = true;
            });
            return op;
        }

        public void Dispose()
        {
            m_Message?.Dispose();
        }
    }
}
