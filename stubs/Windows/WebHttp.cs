// Stand-in for the Windows Runtime's Windows.Web.Http, .Headers and .Filters: requests, responses,
// headers and content as plain objects; HttpBaseProtocolFilter sends them over global::System.Net.Http,
// carrying the server credential, the shared cookies, the client certificate and the redirect and
// proxy choices to the handler.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Security.Credentials;
using Windows.Security.Cryptography.Certificates;
using Windows.Storage.Streams;
using Windows.Web.Http.Filters;
using Windows.Web.Http.Headers;
using Net = System.Net.Http;

namespace Windows.Web.Http
{
    /// <summary>
    /// HttpBaseProtocolFilter turns each request into a System.Net.Http request on a fresh
    /// HttpClient. The client's handler takes the filter's redirect, proxy, credential and
    /// certificate settings and the process-wide cookie container. The status, reason, headers and
    /// body text, read as a string, are then copied into a new response.
    /// </summary>
    public enum HttpStatusCode
    {
        None = 0, Ok = 200, Created = 201, Accepted = 202, NoContent = 204, MovedPermanently = 301, Found = 302,
        BadRequest = 400, Unauthorized = 401, Forbidden = 403, NotFound = 404, MethodNotAllowed = 405,
        InternalServerError = 500, NotImplemented = 501, BadGateway = 502, ServiceUnavailable = 503,
    }

    public enum HttpCompletionOption { ResponseContentRead, ResponseHeadersRead }

    public struct HttpProgress
    {
        public ulong BytesReceived;
    }

    public sealed class HttpMethod
    {
        public HttpMethod(string method) { Method = method; }

        public static HttpMethod Get { get; } = new HttpMethod("GET");
        public static HttpMethod Post { get; } = new HttpMethod("POST");
        public static HttpMethod Put { get; } = new HttpMethod("PUT");
        public static HttpMethod Delete { get; } = new HttpMethod("DELETE");

        public string Method { get; }

        public override string ToString() => Method;
    }

    public interface IHttpContent : IDisposable
    {
        HttpContentHeaderCollection Headers { get; }

        IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync();
    }

    public sealed class HttpStringContent : IHttpContent
    {
        private readonly string content;

        public HttpStringContent(string content) : this(content, UnicodeEncoding.Utf8, "text/plain") { }

        /// <summary>
        /// The encoding argument is ignored and the charset is always UTF-8, whereas the Windows
        /// Runtime encodes the text as asked.
        /// </summary>
        public HttpStringContent(string content, UnicodeEncoding encoding, string mediaType)
        {
            this.content = content;
            Headers.ContentType = new HttpMediaTypeHeaderValue(mediaType) { CharSet = "UTF-8" };
        }

        public HttpContentHeaderCollection Headers { get; } = new HttpContentHeaderCollection();

        public IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync() => Task.FromResult(content).AsAsyncOperationWithProgress<string, ulong>();

        public void Dispose() { }
    }

    public sealed class HttpRequestMessage : IDisposable
    {
        public HttpRequestMessage(HttpMethod method, Uri uri)
        {
            Method = method;
            RequestUri = uri;
        }

        public HttpMethod Method { get; set; }
        public Uri RequestUri { get; set; }
        public HttpRequestHeaderCollection Headers { get; } = new HttpRequestHeaderCollection();
        public IHttpContent Content { get; set; }

        public void Dispose() => Content?.Dispose();
    }

    public sealed class HttpResponseMessage : IDisposable
    {
        public HttpResponseMessage(HttpStatusCode statusCode) { StatusCode = statusCode; }

        public HttpStatusCode StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public HttpRequestMessage RequestMessage { get; set; }
        public HttpResponseHeaderCollection Headers { get; } = new HttpResponseHeaderCollection();
        public IHttpContent Content { get; set; } = new HttpStringContent(string.Empty);
        public bool IsSuccessStatusCode => (int)StatusCode >= 200 && (int)StatusCode <= 299;

        public HttpResponseMessage EnsureSuccessStatusCode()
        {
            if (!IsSuccessStatusCode)
            {
                throw new Exception("Response status code does not indicate success: " + (int)StatusCode + " (" + ReasonPhrase + ").");
            }
            return this;
        }

        public void Dispose() => Content?.Dispose();
    }
}

namespace Windows.Web.Http.Headers
{
    public class HttpMediaTypeHeaderValue
    {
        public HttpMediaTypeHeaderValue(string mediaType) { MediaType = mediaType; }

        public string MediaType { get; set; }
        public string CharSet { get; set; }

        public override string ToString() => CharSet == null ? MediaType : MediaType + "; charset=" + CharSet;
    }

    public sealed class HttpMediaTypeWithQualityHeaderValue
    {
        public HttpMediaTypeWithQualityHeaderValue(string mediaType) { MediaType = mediaType; }

        public HttpMediaTypeWithQualityHeaderValue(string mediaType, double quality) : this(mediaType) { Quality = quality; }

        public string MediaType { get; }
        public double? Quality { get; }

        public override string ToString() => Quality == null ? MediaType : MediaType + "; q=" + Quality.Value.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
    }

    // Headers by name, each name once, as the Windows Runtime keeps them.
    public class HttpHeaderCollection : Dictionary<string, string>
    {
        public HttpHeaderCollection() : base(StringComparer.OrdinalIgnoreCase) { }

        public new void Add(string name, string value) => this[name] = ContainsKey(name) ? this[name] + ", " + value : value;

        public bool TryAddWithoutValidation(string name, string value)
        {
            Add(name, value);
            return true;
        }
    }

    public sealed class HttpRequestHeaderCollection : HttpHeaderCollection
    {
        public IList<HttpMediaTypeWithQualityHeaderValue> Accept { get; } = new List<HttpMediaTypeWithQualityHeaderValue>();
        public IList<string> Expect { get; } = new List<string>();
    }

    public sealed class HttpResponseHeaderCollection : HttpHeaderCollection
    {
    }

    public sealed class HttpContentHeaderCollection : HttpHeaderCollection
    {
        public HttpMediaTypeHeaderValue ContentType { get; set; }
    }
}

namespace Windows.Web.Http.Filters
{
    public enum HttpCacheReadBehavior { Default, MostRecent, OnlyFromCache }

    public enum HttpCacheWriteBehavior { Default, NoCache }

    public sealed class HttpCacheControl
    {
        public HttpCacheReadBehavior ReadBehavior { get; set; }
        public HttpCacheWriteBehavior WriteBehavior { get; set; }
    }

    public interface IHttpFilter : IDisposable
    {
        IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request);
    }

    public sealed class HttpBaseProtocolFilter : IHttpFilter
    {
        // Cookies are shared by every filter of the process, as the platform shares them per app.
        internal static readonly CookieContainer Cookies = new CookieContainer();

        public bool AllowUI { get; set; } = true;
        public bool AllowAutoRedirect { get; set; } = true;
        public bool UseProxy { get; set; } = true;
        public HttpCacheControl CacheControl { get; } = new HttpCacheControl();
        public Certificate ClientCertificate { get; set; }
        public PasswordCredential ServerCredential { get; set; }

        public IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request) =>
            SendAsync(request).AsAsyncOperationWithProgress<HttpResponseMessage, HttpProgress>();

        private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            // AllowUI and CacheControl are never read, so this filter neither caches nor prompts,
            // unlike the Windows Runtime one.
            var handler = new Net.HttpClientHandler { AllowAutoRedirect = AllowAutoRedirect, UseProxy = UseProxy, CookieContainer = Cookies };
            if (ServerCredential != null)
            {
                handler.Credentials = new NetworkCredential(ServerCredential.UserName, ServerCredential.Password);
            }
            if (ClientCertificate != null)
            {
                handler.ClientCertificates.Add(ClientCertificate.X509);
            }
            using (var client = new Net.HttpClient(handler))
            using (var message = new Net.HttpRequestMessage(new Net.HttpMethod(request.Method.Method), request.RequestUri))
            {
                if (request.Content != null)
                {
                    message.Content = new Net.StringContent(await request.Content.ReadAsStringAsync(), Encoding.UTF8);
                    message.Content.Headers.ContentType = Net.Headers.MediaTypeHeaderValue.Parse(request.Content.Headers.ContentType.ToString());
                }
                foreach (var header in request.Headers)
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                // Each Accept entry is sent as its own header value; the Expect list is never sent
                // here, unlike in the Windows Runtime.
                foreach (var accept in request.Headers.Accept)
                {
                    message.Headers.TryAddWithoutValidation("Accept", accept.ToString());
                }
                using (var answer = await client.SendAsync(message))
                {
                    var response = new HttpResponseMessage((HttpStatusCode)answer.StatusCode) { ReasonPhrase = answer.ReasonPhrase, RequestMessage = request };
                    request.RequestUri = answer.RequestMessage.RequestUri;
                    foreach (var header in answer.Headers)
                    {
                        response.Headers[header.Key] = string.Join(", ", header.Value);
                    }
                    // Content headers other than Content-Type, such as Content-Length, are dropped
                    // here, while the Windows Runtime response keeps them.
                    var content = new HttpStringContent(await answer.Content.ReadAsStringAsync());
                    content.Headers.ContentType = answer.Content.Headers.ContentType == null ? null : new HttpMediaTypeHeaderValue(answer.Content.Headers.ContentType.MediaType) { CharSet = answer.Content.Headers.ContentType.CharSet };
                    response.Content = content;
                    return response;
                }
            }
        }

        public void Dispose() { }
    }
}
