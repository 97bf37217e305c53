/*
 * REST access to a unit's web service. The abstract base has one method per HTTP verb, each
 * passing the verb name to SendAsync; it also holds shared certificate validation and exception
 * logging. The JSON subclass implements SendAsync with a new ServiceStack JsonServiceClient for
 * each call, set up with the current credentials, proxy and certificate callback. Cancellation is
 * bridged through a TaskCompletionSource that the token's registration completes, and whichever of
 * the request and that signal finishes first decides the outcome. A cancelled call returns
 * default(TResponse), and the abandoned request is awaited in the background so that its failure
 * is logged instead of being lost.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using ServiceStack;
using Utilities.Internal.Shared;

namespace KVMClient.Internal
{
    internal abstract class RestWebServiceClientBase : IRestWebServiceClient
    {
        protected readonly string UriString = string.Empty;

        public RestWebServiceClientBase(Uri uri, IWebProxy proxy)
        {
            UriString = uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);
            Proxy = proxy;
        }

        public string UserName { get; set; }

        public string Password { get; set; }

        public IWebProxy Proxy { get; set; }

        protected abstract ILogger Logger { get; }
        /// <summary>
        /// The method argument is the verb name ("GET", "PUT" and so on), which the subclass
        /// matches against ServiceStack's HttpMethods constants.
        /// </summary>
        protected abstract Task<TResponse> SendAsync<TResponse>(string method, IReturn<TResponse> requestDto, CancellationToken cancellationToken);

        public async Task<TResponse> PutAsync<TResponse>(IReturn<TResponse> requestDto, CancellationToken cancellationToken)
        {
            return await SendAsync<TResponse>("PUT", requestDto, cancellationToken).ConfigureAwait(false);
        }

        public async Task<TResponse> PostAsync<TResponse>(IReturn<TResponse> requestDto, CancellationToken cancellationToken)
        {
            return await SendAsync<TResponse>("POST", requestDto, cancellationToken).ConfigureAwait(false);
        }

        public async Task<TResponse> PatchAsync<TResponse>(IReturn<TResponse> requestDto, CancellationToken cancellationToken)
        {
            return await SendAsync<TResponse>("PATCH", requestDto, cancellationToken).ConfigureAwait(false);
        }

        public async Task<TResponse> DeleteAsync<TResponse>(IReturn<TResponse> requestDto, CancellationToken cancellationToken)
        {
            return await SendAsync<TResponse>("DELETE", requestDto, cancellationToken).ConfigureAwait(false);
        }

        public async Task<TResponse> GetAsync<TResponse>(IReturn<TResponse> requestDto, CancellationToken cancellationToken)
        {
            return await SendAsync<TResponse>("GET", requestDto, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Accepts a certificate with no policy errors. Chain errors are tolerated only on a
        /// self-signed certificate (subject equals issuer) whose only failing statuses are
        /// UntrustedRoot or NotTimeValid; any other non-NoError status rejects it. A name mismatch
        /// is accepted only through the subject-string check below, and anything else, such as
        /// RemoteCertificateNotAvailable alone, is rejected.
        /// </summary>
        public static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
            {
                // When the chain or its status list is null, no status is checked, so the
                // chain-error flag alone does not cause a rejection.
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (var status in chain.ChainStatus)
                    {
                        if (certificate.Subject == certificate.Issuer &&
                            (status.Status == X509ChainStatusFlags.UntrustedRoot ||
                             status.Status == X509ChainStatusFlags.NotTimeValid))
                        {
                            continue;
                        }
                        if (status.Status != X509ChainStatusFlags.NoError)
                        {
                            return false;
                        }
                    }
                }
                // A tolerated chain still has its host name checked below.
                if (!sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
                {
                    return true;
                }
            }
            if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            {
                var hasAlternateValidString = false;
                // The subject is upper-cased before the search, so only an upper-case configured
                // string can match.
                if (!string.IsNullOrWhiteSpace(UnitAccess.Instance.AlternateCertificateValidationString))
                {
                    hasAlternateValidString = certificate?.Subject?.ToUpperInvariant()
                        .Contains(UnitAccess.Instance.AlternateCertificateValidationString) ?? false;
                }
                if (!hasAlternateValidString)
                {
                    // If the configured string is empty or does not match, a fixed built-in marker
                    // in the subject is accepted instead.
                    hasAlternateValidString = certificate?.Subject?.ToUpperInvariant().Contains("MATROX") ?? false;
                }
                return hasAlternateValidString;
            }
            return false;
        }

        /// <summary>
        /// Logs a warning that describes the failure and returns whether the caller should rethrow.
        /// Every path returns true, so SendAsync rethrows every exception it catches. Exceptions
        /// that are neither WebException nor WebServiceException, including SerializationException,
        /// are not logged here.
        /// </summary>
        protected bool HandleWebServiceException(string operation, Exception ex)
        {
            var webEx = ex as WebException;
            var errorWebService = ex as WebServiceException;

            if (ex is SerializationException)
            {
                return ex is SerializationException;
            }

            if (webEx != null)
            {
                // The response is null when no HTTP reply arrived; a ProtocolError without one
                // logs nothing.
                var response = webEx.Response as HttpWebResponse;
                switch (webEx.Status)
                {
                    case WebExceptionStatus.ConnectFailure:
                        Logger.WarnFormat("{0}{1}[Web-Request] HTTP {2} at {3} caused {4}", Logger.GetCallSite("HandleWebServiceException"),
                            Logger.Separator, operation, UriString, "Connect failure");
                        break;
                    case WebExceptionStatus.NameResolutionFailure:
                        Logger.WarnFormat("{0}{1}[Web-Request] HTTP {2} at {3} caused {4}", Logger.GetCallSite("HandleWebServiceException"),
                            Logger.Separator, operation, UriString, "Name resolution failure");
                        break;
                    case WebExceptionStatus.Timeout:
                        Logger.WarnFormat("{0}{1}[Web-Request] HTTP {2} at {3} caused {4}", Logger.GetCallSite("HandleWebServiceException"),
                            Logger.Separator, operation, UriString, "Timeout");
                        break;
                    case WebExceptionStatus.RequestCanceled:
                        Logger.WarnFormat("{0}{1}[Web-Request] HTTP {2} at {3} caused {4}", Logger.GetCallSite("HandleWebServiceException"),
                            Logger.Separator, operation, UriString, "Request Canceled");
                        break;
                    case WebExceptionStatus.ProtocolError:
                        if (response != null)
                        {
                            var code = response.StatusCode;
                            if (code == HttpStatusCode.Unauthorized)
                            {
                                Logger.WarnFormat("{0}{1}[Web-Request] HTTP {2} at {3} caused {4}",
                                    Logger.GetCallSite("HandleWebServiceException"), Logger.Separator, operation, UriString,
                                    "Protocol error: Access denied (HTTP status 401)");
                            }
                            else
                            {
                                // For protocol errors other than 401, the response object itself
                                // is formatted into the message.
                                Logger.WarnFormat("{0}{1}[Web-Request] HTTP {2} at {3} caused {4}", Logger.GetCallSite("HandleWebServiceException"),
                                    Logger.Separator, operation, UriString, response);
                            }
                        }
                        break;
                    default:
                        Logger.WarnFormat("{0}{1}[Web-Request] HTTP {2} at {3} caused {4}", Logger.GetCallSite("HandleWebServiceException"),
                            Logger.Separator, operation, UriString, webEx.Status);
                        break;
                }
            }
            else if (errorWebService != null)
            {
                // WebServiceException carries the HTTP status of an error reply from ServiceStack;
                // 401 and 503 get fixed texts, and other codes show the code with its description.
                switch (errorWebService.StatusCode)
                {
                    case 401:
                        Logger.WarnFormat("{0}{1}[Web-Request] HTTP {2} at {3} caused {4}", Logger.GetCallSite("HandleWebServiceException"),
                            Logger.Separator, operation, UriString, "Access denied (HTTP status 401)");
                        break;
                    case 503:
                        Logger.WarnFormat("{0}{1}[Web-Request] HTTP {2} at {3} caused {4}", Logger.GetCallSite("HandleWebServiceException"),
                            Logger.Separator, operation, UriString, "Service unavailable (HTTP status 503)");
                        break;
                    default:
                        Logger.WarnFormat("{0}{1}[Web-Request] HTTP {2} at {3} caused {4}", Logger.GetCallSite("HandleWebServiceException"),
                            Logger.Separator, operation, UriString, string.Format("{0} ({1})", errorWebService.StatusCode, errorWebService.StatusDescription));
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Awaits a task whose result is no longer wanted and never rethrows. Web failures are
        /// logged through HandleWebServiceException, and any other exception is logged here with
        /// its details, so each failure is logged once.
        /// </summary>
        protected async Task AwaitAndCatcheException(string method, Task taskToWrap)
        {
            try
            {
                await taskToWrap.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                HandleWebServiceException(method, ex);
                if (!((ex is WebException) || (ex is WebServiceException)))
                {
                    Logger.Warn(ex, "AwaitAndCatcheException");
                }
            }
        }
    }

    internal class RestWebServiceClientServiceJson : RestWebServiceClientBase
    {
        private static readonly ILogger Log = LoggerManager.GetLogger(typeof(RestWebServiceClientServiceJson));

        /// <summary>
        /// Completes the signal that SendAsync races against. TrySetResult makes a second call a
        /// no-op, so both the token registration and the finally block can call it.
        /// </summary>
        private static readonly Action<object> CancellationAction = (obj) => ((TaskCompletionSource<bool>)obj).TrySetResult(true);

        public RestWebServiceClientServiceJson(Uri uri, IWebProxy proxy) : base(uri, proxy) { }

        protected override ILogger Logger
        {
            get { return Log; }
        }

        protected override async Task<TResponse> SendAsync<TResponse>(string method, IReturn<TResponse> requestDto, CancellationToken cancellationToken)
        {
            // JsonServiceClient's async calls here take no token, so this source turns the token
            // into a task that Task.WhenAny can race against the request.
            var cancellationTaskCompletionSource = new TaskCompletionSource<bool>();
            try
            {
                // Disposing the registration at the end of the call stops the token from reaching
                // a finished request.
                using (cancellationToken.Register(CancellationAction, cancellationTaskCompletionSource))
                {
                    using (var client = new JsonServiceClient(UriString))
                    {
                        IDisposable localCert = null;
                        IDisposable localChain = null;
                        IDisposable localRequestServicePointCertificate = null;

                        // On Mono, the validation callback stores the certificate, the chain and
                        // the service point certificate in these locals, and the finally block
                        // disposes them once the request is over. If the callback runs more than
                        // once, only the last objects it saw are kept.
                        if (RuntimeInfo.IsRunningOnMono())
                        {
                            client.RequestFilter = (HttpWebRequest c) =>
                            {
                                c.ServerCertificateValidationCallback += (sender, cert, chain, policyErrors) =>
                                {
                                    // avoid have validation callback cleanup the objects cert and chain use (works on mono 4.4.1)
                                    localRequestServicePointCertificate = (sender as HttpWebRequest)?.ServicePoint?.Certificate as IDisposable;
                                    localCert = cert as IDisposable;
                                    localChain = chain as IDisposable;
                                    return ValidateRemoteCertificate(sender, cert, chain, policyErrors);
                                };
                            };
                        }
                        else
                        {
                            client.RequestFilter = (c) =>
                            {
                                // On other runtimes, the static validator is attached directly and
                                // nothing is captured for later disposal.
                                c.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                            };
                        }

                        // Credentials and proxy are read from the properties on every call, so
                        // changing them affects the next request.
                        client.Credentials = new NetworkCredential(UserName, Password);

                        // Having a synchronization context can cause a deadlock when asking for long polling (longer than HttpRequest Timeout= or default 100000))
                        client.CaptureSynchronizationContext = false;
                        // This should not be needed as we will not be using the callback in the client
                        client.HandleCallbackOnUiThread = false;

                        client.Proxy = Proxy;

                        try
                        {
                            Task<TResponse> task = null;
                            // The base class passes only these five verbs, so one of the cases
                            // always sets the task.
                            switch (method)
                            {
                                case HttpMethods.Get:
                                    task = client.GetAsync(requestDto);
                                    break;
                                case HttpMethods.Put:
                                    task = client.PutAsync(requestDto);
                                    break;
                                case HttpMethods.Post:
                                    task = client.PostAsync(requestDto);
                                    break;
                                case HttpMethods.Delete:
                                    task = client.DeleteAsync(requestDto);
                                    break;
                                case HttpMethods.Patch:
                                    task = client.PatchAsync(requestDto);
                                    break;
                            }
                            // For example, if the token fires after 2 s while the request needs 5
                            // s, the signal task wins, and the code below cancels the request and
                            // returns the default.
                            if ((await Task.WhenAny(task, cancellationTaskCompletionSource.Task).ConfigureAwait(false)) == task)
                            {
                                // Task completed rather than the was cancellation, we AWAIT again to make sure the task is done to retrieved the result
                                return await task.ConfigureAwait(false);
                            }

                            // The task was canceled by the provided cancellationToken,
                            // we cancel the asynchronous operation in the client dredging the call stack for early termination of the operation.
                            client.CancelAsync();
                            // Then we pass off the request processing to another async method that will swallow any exception the Task might throw
                            AwaitAndCatcheException(method, task);
                            // After which we immediately return the default response to the caller.
                            return default(TResponse);
                        }
                        catch (Exception ex)
                        {
                            // Because HandleWebServiceException returns true for every exception,
                            // the original exception is rethrown with its stack intact after it
                            // has been logged.
                            if (HandleWebServiceException(method, ex))
                            {
                                throw;
                            }
                        }
                        finally
                        {
                            // Disposes the objects captured by the Mono callback only after the
                            // request has finished or been abandoned; on other runtimes these stay
                            // null.
                            localCert?.Dispose();
                            localChain?.Dispose();
                            localRequestServicePointCertificate?.Dispose();
                        }
                    }
                }
            }
            finally
            {
                // Completes the signal on every exit so that it never stays pending, whether the
                // call succeeded, threw or was cancelled.
                CancellationAction(cancellationTaskCompletionSource);
            }

            // Reached only if HandleWebServiceException returns false.
            return default(TResponse);
        }
    }
}
