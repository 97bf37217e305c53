using System.Threading;
using System.Threading.Tasks;

namespace KVMClient.Internal
{
    using Extio3.WebServiceModel;

    /// <summary>
    /// An interface implemented by a class which has the specialized ability to retrieve context
    /// update information
    /// </summary>
    internal interface IContextRetriever
    {
        /// <summary>
        /// Retrieves a new context update.
        /// </summary>
        Task<object> RetrieveNewContextAsync(CancellationToken cancelToken);

        /// <summary>
        /// Sets the <see cref="IContextRetriever" /> context high-water marks used by the
        /// context retriever to determine what context updates should be returned in the next query.
        /// </summary>
        /// <param name="contextRequest"></param>
        void LoadContextRetrieverMarks(RetrieveContext contextRequest);

        /// <summary>
        /// Gets the <see cref="IContextRetriever" /> context high-water marks so that they can be
        /// saved.
        /// </summary>
        RetrieveContext SaveContextRetrieverMarks();
    }
}
