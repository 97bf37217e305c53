// Stand-in for ServiceStack.Client and ServiceStack.Interfaces, which are not served: only the
// members KVMClient calls. Requests go over real HTTP(S) to ServiceStack's predefined route
// /json/reply/{RequestDtoName}: GET and DELETE send the DTO's properties in the query string,
// the other methods a JSON body; JSON goes through ServiceStack.Text; a non-success status
// raises WebServiceException. (HttpMethods comes from ServiceStack.Text itself.)
namespace ServiceStack
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using ServiceStack.Text;

    /// <summary>
    /// Marks a request DTO with the type of its response.
    /// </summary>
    public interface IReturn<T>
    {
    }

    /// <summary>
    /// A web service call answered with a non-success HTTP status.
    /// </summary>
    public class WebServiceException : Exception
    {
        public WebServiceException(int statusCode, string statusDescription, string responseBody)
            : base(statusDescription)
        {
            this.StatusCode = statusCode;
            this.StatusDescription = statusDescription;
            this.ResponseBody = responseBody;
        }

        public int StatusCode { get; }

        public string StatusDescription { get; }

        public string ResponseBody { get; }
    }

    /// <summary>
    /// Sets up the client side for .NET Framework; nothing is left to set up here.
    /// </summary>
    public static class Net40PclExportClient
    {
        /// <summary>
        /// Empty in this stub; ServiceStack's Configure installs its .NET Framework platform
        /// implementation, which the real clients rely on.
        /// </summary>
        public static void Configure()
        {
        }
    }

    /// <summary>
    /// Builds the predefined JSON route of a request DTO.
    /// </summary>
    internal static class JsonRoute
    {
        public static string Url(string baseUrl, string method, object requestDto)
        {
            string url = baseUrl.TrimEnd('/') + "/json/reply/" + requestDto.GetType().Name;
            if (!HasBody(method))
            {
                string query = string.Join("&", requestDto.GetType().GetProperties()
                    .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && p.GetValue(requestDto) != null)
                    .Select(p => Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(Convert.ToString(p.GetValue(requestDto), System.Globalization.CultureInfo.InvariantCulture))));
                url += query.Length > 0 ? "?" + query : string.Empty;
            }

            return url;
        }

        public static bool HasBody(string method)
        {
            return method != HttpMethods.Get && method != HttpMethods.Delete;
        }

        public static T Read<T>(string body)
        {
            return string.IsNullOrEmpty(body) ? default(T) : JsonSerializer.DeserializeFromString<T>(body);
        }
    }

    /// <summary>
    /// JSON client over HttpWebRequest.
    /// </summary>
    public class JsonServiceClient : IDisposable
    {
        private readonly string baseUrl;
        private volatile HttpWebRequest pendingRequest;

        public JsonServiceClient(string baseUrl)
        {
            this.baseUrl = baseUrl;
        }

        public Action<HttpWebRequest> RequestFilter { get; set; }

        public ICredentials Credentials { get; set; }

        public bool CaptureSynchronizationContext { get; set; }

        /// <summary>
        /// Stored but never read in this stub, whereas ServiceStack uses it to run callbacks on the
        /// UI thread.
        /// </summary>
        public bool HandleCallbackOnUiThread { get; set; }

        public IWebProxy Proxy { get; set; }

        public Task<T> GetAsync<T>(IReturn<T> requestDto) => this.SendAsync<T>(HttpMethods.Get, requestDto);

        public Task<T> PutAsync<T>(IReturn<T> requestDto) => this.SendAsync<T>(HttpMethods.Put, requestDto);

        public Task<T> PostAsync<T>(IReturn<T> requestDto) => this.SendAsync<T>(HttpMethods.Post, requestDto);

        public Task<T> DeleteAsync<T>(IReturn<T> requestDto) => this.SendAsync<T>(HttpMethods.Delete, requestDto);

        public Task<T> PatchAsync<T>(IReturn<T> requestDto) => this.SendAsync<T>(HttpMethods.Patch, requestDto);

        public void CancelAsync()
        {
            this.pendingRequest?.Abort();
        }

        public void Dispose()
        {
        }

        private async Task<T> SendAsync<T>(string method, object requestDto)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(JsonRoute.Url(this.baseUrl, method, requestDto));
            request.Method = method;
            request.Accept = "application/json";
            request.Credentials = this.Credentials;
            if (this.Proxy != null)
            {
                request.Proxy = this.Proxy;
            }

            this.RequestFilter?.Invoke(request);
            this.pendingRequest = request;
            if (JsonRoute.HasBody(method))
            {
                byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.SerializeToString(requestDto, requestDto.GetType()));
                request.ContentType = "application/json";
                using (Stream stream = await request.GetRequestStreamAsync().ConfigureAwait(this.CaptureSynchronizationContext))
                {
                    await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(this.CaptureSynchronizationContext);
                }
            }

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(this.CaptureSynchronizationContext))
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return JsonRoute.Read<T>(await reader.ReadToEndAsync().ConfigureAwait(this.CaptureSynchronizationContext));
                }
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.ProtocolError && e.Response is HttpWebResponse)
            {
                HttpWebResponse response = (HttpWebResponse)e.Response;
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    throw new WebServiceException((int)response.StatusCode, response.StatusDescription, reader.ReadToEnd());
                }
            }
        }
    }

    /// <summary>
    /// JSON client over HttpClient.
    /// </summary>
    public class JsonHttpClient : IDisposable
    {
        private readonly string baseUrl;
        private readonly CancellationTokenSource cancelSource = new CancellationTokenSource();
        private HttpClient httpClient;

        public JsonHttpClient(string baseUrl)
        {
            this.baseUrl = baseUrl;
        }

        public HttpMessageHandler HttpMessageHandler { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public Task<T> GetAsync<T>(IReturn<T> requestDto) => this.SendAsync<T>(HttpMethods.Get, requestDto);

        public Task<T> PutAsync<T>(IReturn<T> requestDto) => this.SendAsync<T>(HttpMethods.Put, requestDto);

        public Task<T> PostAsync<T>(IReturn<T> requestDto) => this.SendAsync<T>(HttpMethods.Post, requestDto);

        public Task<T> DeleteAsync<T>(IReturn<T> requestDto) => this.SendAsync<T>(HttpMethods.Delete, requestDto);

        public void CancelAsync()
        {
            this.cancelSource.Cancel();
        }

        public void Dispose()
        {
            this.httpClient?.Dispose();
            this.cancelSource.Dispose();
        }

        private async Task<T> SendAsync<T>(string method, object requestDto)
        {
            if (this.httpClient == null)
            {
                this.httpClient = this.HttpMessageHandler != null ? new HttpClient(this.HttpMessageHandler, false) : new HttpClient();
            }

            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), JsonRoute.Url(this.baseUrl, method, requestDto));
            request.Headers.Accept.ParseAdd("application/json");
            if (this.UserName != null)
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(this.UserName + ":" + this.Password)));
            }

            if (JsonRoute.HasBody(method))
            {
                request.Content = new StringContent(JsonSerializer.SerializeToString(requestDto, requestDto.GetType()), Encoding.UTF8, "application/json");
            }

            using (HttpResponseMessage response = await this.httpClient.SendAsync(request, this.cancelSource.Token).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new WebServiceException((int)response.StatusCode, response.ReasonPhrase, body);
                }

                return JsonRoute.Read<T>(body);
            }
        }
    }
}
