/*
 * Checks whether a unit answers at a known address by sending a unicast SSDP M-SEARCH over UDP. It
 * makes up to three attempts, and each one waits 1050 ms for a reply. The first reply is parsed
 * into a presence entry that is marked present and carries the URI and UUID from the reply.
 * Cancellation, a SocketException, or three attempts without a reply give a not-present entry with
 * the caller's URI and an empty UUID. The token and the receive timeout are turned into awaitable
 * tasks through TaskCompletionSource objects that CancellationAction completes.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Extio3.Types;

namespace KVMClient.Internal
{
    internal class UnicastSsdpUnitContactClient : IUnitFirstContactClient
    {
        private static readonly ILogger Log = LoggerManager.GetLogger(typeof(UnicastSsdpUnitContactClient));
        /// <summary>
        /// TrySetResult makes repeated calls harmless, so both the registrations and the finally
        /// blocks can complete the same source.
        /// </summary>
        private static readonly Action<object> CancellationAction = (obj) => ((TaskCompletionSource<bool>)obj).TrySetResult(true);

        public UnicastSsdpUnitContactClient() 
        {
        }

        public async Task<UnitPresenceEntry> ContactUnitAsync(string unitTypeUrn, Uri uri, CancellationToken cancellationToken)
        {
            var cancellationTaskCompletionSource = new TaskCompletionSource<bool>();
            try
            {
                using (cancellationToken.Register(CancellationAction, cancellationTaskCompletionSource))
                {
                    // Unicast requests carry no MX delay.
                    var requestBuffer = SsdpUtils.CreateSsdpRequest(uri.Host, unitTypeUrn, false);
                    using (var client = new UdpClient())
                    {
                        // Connecting the UDP socket sets its default destination and limits
                        // incoming datagrams to that host and port, so only the unit's own reply
                        // can be received.
                        client.Connect(uri.Host, int.Parse(SsdpUtils.UnicastSsdpPort));
                        for (int i = 0; i < 3; ++i)
                        {
                            var sendAsyncTask = ClientSendAsync(client, requestBuffer);
                            if ((await Task.WhenAny(sendAsyncTask, cancellationTaskCompletionSource.Task).ConfigureAwait(false)) == cancellationTaskCompletionSource.Task)
                            {
                                // A cancellation that arrives during the send ends the call at
                                // once; the pending send is abandoned and the socket is disposed
                                // when the using block exits.
                                return new UnitPresenceEntry(unitTypeUrn, false, uri, string.Empty);
                            }

                            var sendResult = await sendAsyncTask;
                            // A failed or partial send skips the receive and goes straight to the
                            // next attempt.
                            if (sendResult.IsSuccess)
                            {
                                // Receive
                                UdpReceiveResult rcvr;
                                var receiveTask = ClientReceiveAsync(client);
                                // Either the caller's token or the 1050 ms timeout ends the wait,
                                // so three unanswered attempts take about 3.15 s in total.
                                using (var receiveTimeoutCancelSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(1050)))
                                {
                                    using (var linkedCancelSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, receiveTimeoutCancelSource.Token))
                                    {
                                        var receiveCancellationTaskCompletionSource = new TaskCompletionSource<bool>();
                                        try
                                        {
                                            using (linkedCancelSource.Token.Register(CancellationAction, receiveCancellationTaskCompletionSource))
                                            {
                                                if ((await Task.WhenAny(receiveTask, receiveCancellationTaskCompletionSource.Task).ConfigureAwait(false)) == receiveTask)
                                                {
                                                    rcvr = await receiveTask.ConfigureAwait(false);
                                                    // ClientReceiveAsync returns a default result with a
                                                    // null buffer when the receive fails, so a failed
                                                    // receive counts as no reply and the loop tries
                                                    // again.
                                                    if (rcvr.Buffer != null)
                                                    {
                                                        var unit = SsdpUtils.ParseSsdpResponse(unitTypeUrn, rcvr.Buffer);
                                                        // The URI and UUID come from the reply, not from the
                                                        // caller's URI. Exceptions thrown by the parser
                                                        // other than SocketException reach the caller.
                                                        return new UnitPresenceEntry(unitTypeUrn, true, unit.Uri, unit.Uuid);
                                                    }
                                                }
                                            }
                                        }
                                        finally
                                        {
                                            // Completes the receive signal on every exit from this
                                            // attempt, so it never stays pending.
                                            CancellationAction(receiveCancellationTaskCompletionSource);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (SocketException)
            {
            }
            finally
            {
                // Reached on every exit from the call, including the early returns and a
                // SocketException (for example, one raised by Connect), which is swallowed so the
                // method returns a not-present entry.
                CancellationAction(cancellationTaskCompletionSource);
            }
            return new UnitPresenceEntry(unitTypeUrn, false, uri, string.Empty);
        }

        /// <summary>
        /// Never throws: a failure, or a null client, yields a default UdpReceiveResult.
        /// ObjectDisposedException, SocketException and NullReferenceException are logged as
        /// warnings and any other exception as an error; the inner exceptions of an
        /// AggregateException are logged one by one.
        /// </summary>
        private async Task<UdpReceiveResult> ClientReceiveAsync(UdpClient client)
        {
            try
            {
                if (client != null)
                {
                    return await client.ReceiveAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                if (ex is AggregateException)
                {
                    var aggregateException = ex as AggregateException;
                    foreach (var innerException in aggregateException.InnerExceptions)
                    {
                        if (innerException is ObjectDisposedException || innerException is SocketException || innerException is NullReferenceException)
                        {
                            Log.Warn("[Monitoring]", innerException, "ClientReceiveAsync");
                        }
                        else
                        {
                            Log.Error("[Monitoring]", innerException, "ClientReceiveAsync");
                        }
                    }
                }
                else
                {
                    if (ex is ObjectDisposedException || ex is SocketException || ex is NullReferenceException)
                    {
                        Log.Warn("[Monitoring]", ex, "ClientReceiveAsync");
                    }
                    else
                    {
                        Log.Error("[Monitoring]", ex, "ClientReceiveAsync");
                    }
                }
            }
            return default(UdpReceiveResult);
        }

        /// <summary>
        /// Reports success only when the whole buffer was sent in one datagram. Anything else,
        /// including an exception or a null client, gives TransferError. ObjectDisposedException is
        /// not logged, and any other exception is logged as an error.
        /// </summary>
        private async Task<Result> ClientSendAsync(UdpClient client, byte[] requestBuffer)
        {
            try
            {
                if (client != null)
                {
                    var result = await client.SendAsync(requestBuffer, requestBuffer.Length).ConfigureAwait(false);
                    if (result == requestBuffer.Length)
                    {
                        return new Result(ResultValue.Success);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is AggregateException)
                {
                    var aggregateException = ex as AggregateException;
                    foreach (var innerException in aggregateException.InnerExceptions)
                    {
                        if (!(innerException is ObjectDisposedException))
                        {
                            Log.Error("[Monitoring]", innerException, "ClientSendAsync");
                        }
                    }
                }
                else
                {
                    if (!(ex is ObjectDisposedException))
                    {
                        Log.Error("[Monitoring]", ex, "ClientSendAsync");
                    }
                }
            }
            return new Result(ResultValue.TransferError);
        }
    }
}
