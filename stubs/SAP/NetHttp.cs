// Stand-in for the maker's HTTP library (SAP.Net.Http): a client that sends Windows.Web.Http
// requests through the filter it is given (which hands on to System.Net.Http), adding its default
// headers and basic authentication from its password credential. SAML and proxy handling of the
// real library are not rebuilt: their settings are kept and no proxy request is ever current.
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Web.Http;
using Windows.Web.Http.Filters;
using Windows.Web.Http.Headers;

namespace SAP.Net.Http
{
    public sealed class PasswordCredential
    {
        public PasswordCredential(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public string Password { get; }
    }

    public sealed class SamlAuthenticationProperties
    {
        public Uri SamlFinishEndpoint { get; set; }
        public string SamlIdentifyingHeader { get; set; }
        public string SamlFinishEndpointParameter { get; set; }
    }

    public sealed class RequestMessageProxy
    {
        public int StatusCode { get; set; }
    }

    public sealed class CookieManager
    {
        public static CookieManager Instance { get; } = new CookieManager();

        // Cookies live in the process-wide container of HttpBaseProtocolFilter, so nothing is to load.
        public void Load() { }
    }

    public static class Utilities
    {
        // Removes the shared cookies of the URL: those named, or all when no names are given.
        public static void DeleteSharedCookies(Uri uri, string[] cookieNames)
        {
            foreach (System.Net.Cookie cookie in HttpBaseProtocolFilter.Cookies.GetCookies(uri))
            {
                if (cookieNames == null || cookieNames.Contains(cookie.Name))
                {
                    cookie.Expired = true;
                }
            }
        }
    }

    public sealed class HttpClient : IDisposable
    {
        private readonly IHttpFilter filter;

        public HttpClient(IHttpFilter filter) { this.filter = filter; }

        public HttpRequestHeaderCollection DefaultRequestHeaders { get; } = new HttpRequestHeaderCollection();
        public PasswordCredential PasswordCredential { get; set; }
        public bool ShouldHandleSamlRequests { get; set; }
        public SamlAuthenticationProperties SamlAuthenticationProperties { get; } = new SamlAuthenticationProperties();
        public RequestMessageProxy CurrentProxy => null;

        public IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request) =>
            SendAsync(() => request).AsAsyncOperationWithProgress<HttpResponseMessage, HttpProgress>();

        public Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> requestFactory) => SendAsync(requestFactory, HttpCompletionOption.ResponseContentRead, CancellationToken.None);

        public async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> requestFactory, HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            HttpRequestMessage request = requestFactory();
            foreach (var header in DefaultRequestHeaders.Where(h => !request.Headers.ContainsKey(h.Key)))
            {
                request.Headers.Add(header.Key, header.Value);
            }
            foreach (var accept in DefaultRequestHeaders.Accept)
            {
                request.Headers.Accept.Add(accept);
            }
            if (PasswordCredential != null && !request.Headers.ContainsKey("Authorization"))
            {
                request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(PasswordCredential.UserName + ":" + PasswordCredential.Password)));
            }
            return await filter.SendRequestAsync(request).AsTask(cancellationToken);
        }

        public Task<HttpResponseMessage> GetAsync(Uri uri) => GetAsync(uri, HttpCompletionOption.ResponseContentRead, CancellationToken.None);

        public Task<HttpResponseMessage> GetAsync(Uri uri, CancellationToken cancellationToken) => GetAsync(uri, HttpCompletionOption.ResponseContentRead, cancellationToken);

        public Task<HttpResponseMessage> GetAsync(Uri uri, HttpCompletionOption completionOption, CancellationToken cancellationToken) =>
            SendAsync(() => new HttpRequestMessage(HttpMethod.Get, uri), completionOption, cancellationToken);

        public Task<HttpResponseMessage> DeleteAsync(Uri uri) => SendAsync(() => new HttpRequestMessage(HttpMethod.Delete, uri));

        public void Dispose() => filter.Dispose();
    }
}
