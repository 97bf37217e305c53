/*
 * Pings the host of a unit's URI and reports a UnitPresenceEntry whose presence flag is true only
 * on a successful echo reply; the UUID is always an empty string. The ping races a
 * TaskCompletionSource that the caller's cancellation token completes, so cancellation ends the
 * wait promptly and yields "not present".
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace KVMClient.Internal
{
    internal class PingUnitContactClient : IUnitContactClient
    {
        // Static member field(s)
        #region Private fields
        
        private static readonly Action<object> CancellationAction = (obj) =>
        {
            var tcs = (TaskCompletionSource<bool>)obj;
            // TrySetResult rather than SetResult, because both the token registration and the
            // finally block run this on the same source; whichever comes second does nothing.
            tcs.TrySetResult(true);
        };
        #endregion // Private fields

        // Constructor(s)
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PingUnitContactClient" /> class.
        /// </summary>
        public PingUnitContactClient()
        {
        }
        #endregion // Constructors

        // Public method(s)
        #region Public methods

        public async Task<UnitPresenceEntry> ContactUnitAsync(string unitTypeUrn, Uri uri, CancellationToken cancellationToken)
        {
            TaskCompletionSource<bool> cancellationTaskCompletionSource = new TaskCompletionSource<bool>();

            try
            {
                // The callback is registered without capturing the synchronization context, so it
                // runs on whatever thread signals the token.
                using (var registration = cancellationToken.Register(CancellationAction, cancellationTaskCompletionSource, false))
                {
                    using (Ping ping = new Ping())
                    {
                        Task<PingReply> sendAsyncTask;

                        try
                        {
                            IPAddress ip;

                            // An IP literal is pinged directly; any other host string is handed to
                            // Ping for name resolution.
                            if (IPAddress.TryParse(uri.Host, out ip))
                            {
                                sendAsyncTask = ping.SendPingAsync(ip);
                            }
                            else
                            {
                                sendAsyncTask = ping.SendPingAsync(uri.Host);
                            }
                        }
                        catch (Exception)
                        {
                            // A synchronous failure while starting the ping is reported as an
                            // absent unit, not an exception.
                            return new UnitPresenceEntry(unitTypeUrn, false, uri, string.Empty);
                        }

                        // If cancellation finishes first, the method returns at once without
                        // awaiting the ping.
                        if (await Task.WhenAny(sendAsyncTask, cancellationTaskCompletionSource.Task).ConfigureAwait(false) == cancellationTaskCompletionSource.Task)
                        {
                            // We are cancelling -> declaring unit not present :)
                            return new UnitPresenceEntry(unitTypeUrn, false, uri, string.Empty);
                        }
                        
                        // The ping has already completed here, so this await does not block; a
                        // faulted ping rethrows its exception.
                        var sendAsyncTaskResult = await sendAsyncTask;

                        return new UnitPresenceEntry(unitTypeUrn, sendAsyncTaskResult.Status == IPStatus.Success, uri, string.Empty);
                    }
                }
            }
            finally
            {
                // Completes the source on every exit path, so its task never stays pending after
                // the method returns.
                CancellationAction(cancellationTaskCompletionSource);
            }
        }
        #endregion // Public methods
    }
}
