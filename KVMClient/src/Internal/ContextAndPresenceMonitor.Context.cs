/*
 * Runs one pass of a unit's context polling loop. It resolves a REST client and a context
 * retriever in a fresh Autofac scope, primes the retriever with the marks saved from the previous
 * pass, and retrieves the context. It then stores the new marks back on the progress item and
 * posts the context and responsiveness to the caller's queue. The same item then goes back on the
 * internal queue, so polling goes on until its token is cancelled.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using Autofac;

namespace KVMClient.Internal
{
    internal sealed partial class ContextAndPresenceMonitor
    {
        /// <summary>
        /// Retrieves the unit's context once, reports it with the unit's responsiveness, and queues
        /// the item again until the context retrieval is cancelled.
        /// </summary>
        private async Task HandleContextProgressInfoAsync(ContextProgressInfo contextProgressInfo)
        {
            var cancelToken = contextProgressInfo.ContextRetrievalCancellationToken;
            cancelToken.ThrowIfCancellationRequested();

            RetrieveContextAsyncTaskResponse response;
            // Disposing the scope ends the lifetime of the client and the retriever, so the marks
            // must be saved before the block is left.
            using (var scope = IoCContainer.Instance.BeginLifetimeScope())
            {
                var client = scope.Resolve<IRestWebServiceClient>(new NamedParameter("uri", contextProgressInfo.Uri));
                var contextRetriever = scope.Resolve<IContextRetriever>(
                    new NamedParameter("uuid", contextProgressInfo.Uuid), new NamedParameter("client", client));
                contextRetriever.LoadContextRetrieverMarks(contextProgressInfo.RetrieveContextMarks);

                var callDuration = Stopwatch.StartNew();
                response = await RetrieveContextAsyncTask(contextProgressInfo.Uuid, contextRetriever, cancelToken).ConfigureAwait(false);
                // Checked again after the await, so a cancellation during the call drops the
                // response instead of reporting it.
                cancelToken.ThrowIfCancellationRequested();

                // A call that did not fail is responsive, unless it took longer than the threshold.
                if (response.Responsiveness == UnitResponsiveness.Unknown)
                {
                    response.Responsiveness = callDuration.Elapsed > LongCallThreshold ? UnitResponsiveness.SlowToRespond : UnitResponsiveness.Responsive;
                }

                // Saving the marks lets the next pass ask only for the parts that changed since
                // this one.
                contextProgressInfo.UpdateRetrieveContextMarks(contextRetriever.SaveContextRetrieverMarks());
            }

            await _callerProgressQueue.EnqueueAsync(
                new MonitoringProgressInfo(contextProgressInfo.Uuid, null, contextProgressInfo.Uri, response.Responsiveness, response.Context),
                cancelToken).ConfigureAwait(false);

            // Example: a call that took longer than LongCallThreshold is SlowToRespond, so the
            // next pass waits one threshold first. A responsive call that asks for no delay is
            // queued again at once.
            if (response.DelayBeforeCallingAgain || response.Responsiveness != UnitResponsiveness.Responsive)
            {
                await Task.Delay(LongCallThreshold, cancelToken).ConfigureAwait(false);
            }

            await _progressQueue.EnqueueAsync(contextProgressInfo, cancelToken).ConfigureAwait(false);
        }
    }
}
