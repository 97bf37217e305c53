/*
 * Sends one REST request through a JsonHttpClient built for this call, with an HttpClientHandler
 * that carries the base class's proxy and credentials. The request runs against a
 * TaskCompletionSource completed by the cancellation token, so a cancelled call returns
 * default(TResponse) instead of waiting. Exceptions go to HandleWebServiceException, which decides
 * whether they are rethrown or turned into a default(TResponse) result.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ServiceStack;

namespace KVMClient.Internal
{
    internal class RestWebServiceClientServiceJsonHttp : RestWebServiceClientBase
    {
        // Type member field(s)
        #region Private fields

        private static readonly ILogger Log = LoggerManager.GetLogger(typeof(RestWebServiceClientServiceJsonHttp));        
        /// <summary>
        /// Shared callback for the token registration and the finally block; TrySetResult lets a
        /// second call do nothing.
        /// </summary>
        private static readonly Action<object> CancellationAction = (obj) =>
        {
            var tcs = (TaskCompletionSource<bool>)obj;
            tcs.TrySetResult(true);
        };
        #endregion // Private fields

        // Constructor(s)
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RestWebServiceClientServiceJsonHttp"/> class.
        /// </summary>
        /// <param name="uri">An instance of the <see cref="Uri"/> class containing the network address (URI) of the
        /// requested REST web service.</param>
        /// <param name="proxy">An optional (<c>null</c> when not provided) instance of the web proxy class.</param>
        public RestWebServiceClientServiceJsonHttp(Uri uri, System.Net.IWebProxy proxy) : base(uri, proxy)
        {
        }
        #endregion // Constructors

        // Overridden property/ies
        #region Overridden property/ies

        protected override ILogger Logger
        {
            // Hands the base class this type's own static logger.
            get { return Log; }
        }
        #endregion // Overridden property/ies

        // Overridden method(s)
        #region Overridden method(s)
        
        protected override async Task<TResponse> SendAsync<TResponse>(string method,
            IReturn<TResponse> requestDto, CancellationToken cancellationToken)
        {
            TaskCompletionSource<bool> cancellationTaskCompletionSource = new TaskCompletionSource<bool>();

            try
            {
                using (var registration = cancellationToken.Register(CancellationAction, cancellationTaskCompletionSource, false))
                {
                    using (var jsonHttpClient = new JsonHttpClient(UriString))
                    {
                        using (var httpClientHandler = new HttpClientHandler())
                        {
                            // Proxy may be null, as allowed by the constructor.
                            httpClientHandler.Proxy = Proxy;
                            jsonHttpClient.HttpMessageHandler = httpClientHandler;
                            jsonHttpClient.UserName = UserName;
                            jsonHttpClient.Password = Password;

                            try
                            {
                                Task<TResponse> webOperationTask = null;

                                // A method string matching no case leaves the task null, and
                                // Task.WhenAny then throws; that exception reaches the catch below
                                // like any other.
                                switch (method)
                                {
                                    case HttpMethods.Get:
                                        webOperationTask = jsonHttpClient.GetAsync(requestDto);
                                        break;
                                    case HttpMethods.Put:
                                        webOperationTask = jsonHttpClient.PutAsync(requestDto);
                                        break;
                                    case HttpMethods.Post:
                                        webOperationTask = jsonHttpClient.PostAsync(requestDto);
                                        break;
                                    case HttpMethods.Delete:
                                        webOperationTask = jsonHttpClient.DeleteAsync(requestDto);
                                        break;
                                    case HttpMethods.Patch:
                                        // This exception is caught below and passed to
                                        // HandleWebServiceException.
                                        throw new NotImplementedException("JsonHttpClient does not implement PatchAsync");
                                }

                                // Any winner other than the web task means the cancellation source
                                // completed first.
                                if (await Task.WhenAny(webOperationTask, cancellationTaskCompletionSource.Task).ConfigureAwait(false) != webOperationTask)
                                {
                                    jsonHttpClient.CancelAsync();
                                    // The unfinished web task is passed to AwaitAndCatcheException
                                    // and not awaited here.
                                    AwaitAndCatcheException(method, webOperationTask);
                                    return default(TResponse);
                                }

                                // Awaiting the completed task rethrows its fault so the catch
                                // below sees it.
                                return await webOperationTask;
                            }
                            catch (Exception ex)
                            {
                                // When HandleWebServiceException returns false, the exception is
                                // dropped and execution continues to the final default return.
                                if (HandleWebServiceException(method, ex))
                                {
                                    throw;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs even when the catch rethrows, so the source is always completed.
                CancellationAction(cancellationTaskCompletionSource);
            }

            // Reached only when an exception was handled without being rethrown.
            return default(TResponse);
        }
        #endregion // Overridden method(s)
    }
}
