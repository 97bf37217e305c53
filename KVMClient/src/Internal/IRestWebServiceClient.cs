using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace KVMClient.Internal
{
    using ServiceStack;

    /// <summary>
    /// Interface describing a typical REST web service client.  Supports
    /// being authenticated with a user name and password to the web service as a RESTful approach.
    /// </summary>
    internal interface IRestWebServiceClient
    {
        /// <summary>
        /// Proxy to route communication to web service through
        /// </summary>
        IWebProxy Proxy { get; set; }

        /// <summary>
        /// Gets or sets the user name used for authentication with the service
        /// </summary>
        string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password used for authentication with the service
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// Transfer asynchronous data over an HTTP(s)-PUT method to the remote server
        /// </summary>
        /// <typeparam name="TResponse">Object type to convert to.</typeparam>
        /// <param name="requestDto">PUT request container</param>
        Task<TResponse> PutAsync<TResponse>(IReturn<TResponse> requestDto, CancellationToken cancellationToken);

        /// <summary>
        /// Transfer asynchronous data over an HTTP(s)-POST method to the remote server.
        /// </summary>
        /// <typeparam name="TResponse">Object type to convert to.</typeparam>
        /// <param name="requestDto">POST request container</param>
        Task<TResponse> PostAsync<TResponse>(IReturn<TResponse> requestDto, CancellationToken cancellationToken);

        /// <summary>
        /// Transfer asynchronous data over an HTTP(s)-PATCH method to the remote server.
        /// </summary>
        /// <typeparam name="TResponse">Object type to convert to.</typeparam>
        /// <param name="requestDto">PATCH request container</param>
        Task<TResponse> PatchAsync<TResponse>(IReturn<TResponse> requestDto, CancellationToken cancellationToken);

        /// <summary>
        /// Transfer asynchronous data over an HTTP(s)-DELETE method to the remote server.
        /// </summary>
        /// <typeparam name="TResponse">Object type to convert to.</typeparam>
        /// <param name="requestDto">DELETE request container</param>
        Task<TResponse> DeleteAsync<TResponse>(IReturn<TResponse> requestDto, CancellationToken cancellationToken);

        /// <summary>
        /// Transfer asynchronous data over an HTTP(s)-GET method to the remote server.
        /// </summary>
        /// <typeparam name="TResponse">Object type to convert to.</typeparam>
        /// <param name="requestDto">GET request container</param>
        Task<TResponse> GetAsync<TResponse>(IReturn<TResponse> requestDto, CancellationToken cancellationToken);
    }
}
