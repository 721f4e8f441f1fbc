// Stand-in for the engine's UnityEngine.Networking and WWWForm, over real HTTP. When the environment
// variable WEB_REQUEST_SERVER is set (such as http://127.0.0.1:5080), every request goes to that server,
// keeping its path and query.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<(string name, string value)> fields = new List<(string, string)>();
        readonly List<(string name, byte[] data, string fileName, string mimeType)> files = new List<(string, byte[], string, string)>();

        public void AddField(string fieldName, string value) => fields.Add((fieldName, value));
        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType) => files.Add((fieldName, contents, fileName, mimeType));
        readonly string boundary = Guid.NewGuid().ToString();
        public byte[] data => Content().ReadAsByteArrayAsync().Result;
        public Dictionary<string, string> headers => new Dictionary<string, string> { { "Content-Type", Content().Headers.ContentType.ToString() } };

        // Url-encoded without files, multipart with them.
        internal HttpContent Content()
        {
            if (files.Count == 0)
                return new FormUrlEncodedContent(fields.ConvertAll(field => new KeyValuePair<string, string>(field.name, field.value)));
            MultipartFormDataContent multipart = new MultipartFormDataContent(boundary);
            foreach (var field in fields) multipart.Add(new StringContent(field.value), field.name);
            foreach (var file in files)
            {
                ByteArrayContent bytes = new ByteArrayContent(file.data);
                bytes.Headers.ContentType = MediaTypeHeaderValue.Parse(file.mimeType);
                multipart.Add(bytes, file.name, file.fileName);
            }
            return multipart;
        }
    }
}

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false });
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Put(string uri, byte[] bodyData) =>
            new UnityWebRequest(uri, "PUT") { uploadHandler = new UploadHandlerRaw(bodyData), downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            HttpContent content = formData.Content();
            return new UnityWebRequest(uri, "POST")
            {
                uploadHandler = new UploadHandlerRaw(content.ReadAsByteArrayAsync().Result) { contentType = content.Headers.ContentType.ToString() },
                downloadHandler = new DownloadHandlerBuffer()
            };
        }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        /// <summary>
        /// Unity returns a UnityWebRequestAsyncOperation here; this stub returns a plain
        /// AsyncOperation that carries the send task.
        /// </summary>
        public AsyncOperation SendWebRequest() => new AsyncOperation { task = Send() };

        async Task Send()
        {
            try
            {
                Uri target = new Uri(url);
                string server = Environment.GetEnvironmentVariable("WEB_REQUEST_SERVER");
                if (!string.IsNullOrEmpty(server)) target = new Uri(new Uri(server), target.PathAndQuery);
                using HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), target);
                if (uploadHandler != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.data);
                    if (uploadHandler.contentType != null) request.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var header in headers)
                {
                    if (request.Headers.TryAddWithoutValidation(header.Key, header.Value) || request.Content == null) continue;
                    request.Content.Headers.Remove(header.Key);
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using HttpResponseMessage response = await client.SendAsync(request);
                responseCode = (long)response.StatusCode;
                byte[] body = await response.Content.ReadAsByteArrayAsync();
                if (downloadHandler != null) downloadHandler.data = body;
                isHttpError = responseCode >= 400;
                if (isHttpError) error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e.Message;
            }
        }

        /// <summary>
        /// Does nothing in this stub; Unity's Dispose releases the request's native resources and
        /// its handlers.
        /// </summary>
        public void Dispose() { }
    }
}
