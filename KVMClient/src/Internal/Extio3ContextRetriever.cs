/*
 * Fetches a unit's context over REST and keeps the marks needed for the next fetch. One
 * RetrieveContext object is reused for every request, and after each response that has a General
 * section, all six marks are copied from that section back into it. As a result, every request
 * carries the marks from the last response that had them. SaveContextRetrieverMarks and
 * LoadContextRetrieverMarks copy those marks out and back in, so the state can outlive one
 * retriever instance.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Extio3.Types;
using Extio3.WebServiceModel;

namespace KVMClient.Internal
{
    internal sealed class Extio3ContextRetriever : IContextRetriever
    {
        private static readonly ILogger Log = LoggerManager.GetLogger(typeof(Extio3ContextRetriever));
        private readonly string uuid;
        private readonly IRestWebServiceClient client;
        /// <summary>
        /// The single request sent on every call; its six marks are the only state carried from one
        /// call to the next.
        /// </summary>
        private readonly RetrieveContext contextRequest = new RetrieveContext();

        public Extio3ContextRetriever(string uuid, IRestWebServiceClient client)
        {
            this.uuid = uuid;
            this.client = client;
        }

        public async Task<Object> RetrieveNewContextAsync(CancellationToken cancelToken)
        {
            Context context = null;

            // Logs the statistics mark about to be sent, which is the one taken from the previous
            // response.
            Log.Debug(string.Format("{0}{1}[Monitoring-internal]{2}{3}{4}Calling context GetAsync with stats mark = {5}",
                Log.GetCallSite("RetrieveNewContextAsync"), Log.Separator, Log.Separator, uuid, Log.Separator, contextRequest.StatisticsMark),
                "RetrieveNewContextAsync");

            var result = await client.GetAsync(contextRequest, cancelToken).ConfigureAwait(false);

            // RestWebServiceClientServiceJson returns a default (null) response instead of
            // throwing when the token fires, so this turns a cancelled call into an
            // OperationCanceledException rather than a normal empty result.
            cancelToken.ThrowIfCancellationRequested();

            if (result != null)
            {
                // The context is returned even when it has no General section; in that case the
                // marks are left as they were, so the next request repeats them.
                context = result.Context;
                if (result.Context != null && result.Context.General != null)
                {
                    Log.DebugFormat("{0}{1}[Monitoring-internal]{1}{2}{1}Response stats mark is {3}, received {4} stats",
                                        Log.GetCallSite("RetrieveNewContextAsync"), Log.Separator, uuid,
                                        result.Context.General.StatisticsMark, result.Context.Statistics != null ? result.Context.Statistics.Length : 0);

                    // All six marks are replaced together from the same response, so the request
                    // never mixes marks from two different responses.
                    contextRequest.BootMark = result.Context.General.BootMark;
                    contextRequest.CommonInfoMark = result.Context.General.CommonInfoMark;
                    contextRequest.InfoMark = result.Context.General.InfoMark;
                    contextRequest.CommonSettingsMark = result.Context.General.CommonSettingsMark;
                    contextRequest.SettingsMark = result.Context.General.SettingsMark;
                    contextRequest.StatisticsMark = result.Context.General.StatisticsMark;
                }
            }

            return context;
        }

        /// <summary>
        /// Copies the six marks field by field into the reused request; the argument itself is not
        /// kept, so later changes to it have no effect here.
        /// </summary>
        public void LoadContextRetrieverMarks(RetrieveContext contextRequest)
        {
            this.contextRequest.BootMark = contextRequest.BootMark;
            this.contextRequest.CommonInfoMark = contextRequest.CommonInfoMark;
            this.contextRequest.InfoMark = contextRequest.InfoMark;
            this.contextRequest.CommonSettingsMark = contextRequest.CommonSettingsMark;
            this.contextRequest.SettingsMark = contextRequest.SettingsMark;
            this.contextRequest.StatisticsMark = contextRequest.StatisticsMark;
        }

        /// <summary>
        /// Returns a new object rather than the internal request, so a caller that changes the
        /// snapshot cannot change the marks the next fetch will send.
        /// </summary>
        public RetrieveContext SaveContextRetrieverMarks()
        {
            return new RetrieveContext()
            {
                BootMark = contextRequest.BootMark,
                CommonInfoMark = contextRequest.CommonInfoMark,
                InfoMark = contextRequest.InfoMark,
                CommonSettingsMark = contextRequest.CommonSettingsMark,
                SettingsMark = contextRequest.SettingsMark,
                StatisticsMark = contextRequest.StatisticsMark
            };
        }
    }
}
