/*
 * Tracks units by uuid: it first checks whether each unit is on the network, and while a unit is
 * present it hands that unit to context monitoring. Presence changes are reported to a queue the
 * caller supplies. AddUnitAsync and RemoveUnitAsync keep two dictionaries under two async locks
 * and put detection items on an internal queue. A dedicated thread drains that queue and passes
 * each item, by its type, to a handler whose task it does not await. Detection handlers feed
 * presence items back into the same queue, presence handlers feed context items, and a second
 * thread disposes finished handler tasks and logs the faulted ones. Initialize must run before
 * Dispose, which cancels every token, completes the queue and joins both threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Extio3.Types;
using Extio3.WebServiceModel;
using Nito.AsyncEx;
using ServiceStack;

namespace KVMClient.Internal
{
    internal sealed partial class ContextAndPresenceMonitor : IDisposable
    {
        /// <summary>
        /// Base work item on the internal queue. It names one unit and carries the token of that
        /// unit's detection entry, which AddUnitAsync creates and which RemoveUnitAsync, a host
        /// change or Dispose cancels.
        /// </summary>
        class DetectionProgressInfo
        {
            public readonly string Uuid;
            public readonly Uri Uri;
            public readonly string Urn;
            public readonly CancellationToken MonitoringCancelToken;

            public DetectionProgressInfo(string uuid, Uri uri, string urn, CancellationToken monitoringCancelToken)
            {
                Uuid = uuid;
                Uri = uri;
                Urn = urn;
                MonitoringCancelToken = monitoringCancelToken;
            }

            /// <summary>
            /// Copy constructor used by the derived items, so a presence or context item keeps the
            /// identity, URI and monitoring token of the detection item it came from.
            /// </summary>
            protected DetectionProgressInfo(DetectionProgressInfo detectionProgressInfo)
            {
                Uuid = detectionProgressInfo.Uuid;
                Uri = detectionProgressInfo.Uri;
                Urn = detectionProgressInfo.Urn;
                MonitoringCancelToken = detectionProgressInfo.MonitoringCancelToken;
            }
        }

        /// <summary>
        /// Outcome of one detection round, queued by HandleDetectionProgressInfoAsync after a
        /// successful contact or after three failures in a row.
        /// </summary>
        class PresenceProgressInfo : DetectionProgressInfo
        {
            public readonly bool IsPresentOnNetwork;

            public PresenceProgressInfo(DetectionProgressInfo detectionProgressInfo, bool isPresentOnNetwork) :
                base(detectionProgressInfo)
            {
                IsPresentOnNetwork = isPresentOnNetwork;
            }
        }

        /// <summary>
        /// Queued by the presence handler when a unit is found present.
        /// ContextRetrievalCancellationToken comes from the presence entry's CTS, so it is
        /// cancelled when the unit is seen absent, separately from the monitoring token.
        /// </summary>
        class ContextProgressInfo : DetectionProgressInfo
        {
            public readonly CancellationToken ContextRetrievalCancellationToken;

            /// <summary>
            /// Each item owns its own RetrieveContext instance. UpdateRetrieveContextMarks copies
            /// the six marks into it one field at a time rather than replacing the reference.
            /// </summary>
            public readonly RetrieveContext RetrieveContextMarks =
                new RetrieveContext();

            public ContextProgressInfo(DetectionProgressInfo detectionProgressInfo,
                CancellationToken contextRetrievalCancellationToken) :
                    base(detectionProgressInfo)
            {
                ContextRetrievalCancellationToken =
                    contextRetrievalCancellationToken;
            }

            public void UpdateRetrieveContextMarks(RetrieveContext retrieveContext)
            {
                RetrieveContextMarks.BootMark = retrieveContext.BootMark;
                RetrieveContextMarks.CommonInfoMark = retrieveContext.CommonInfoMark;
                RetrieveContextMarks.CommonSettingsMark = retrieveContext.CommonSettingsMark;
                RetrieveContextMarks.InfoMark = retrieveContext.InfoMark;
                RetrieveContextMarks.SettingsMark = retrieveContext.SettingsMark;
                RetrieveContextMarks.StatisticsMark = retrieveContext.StatisticsMark;
            }
        }

        /// <summary>
        /// Value type of both dictionaries. Detection entries are created with the probed URI and a
        /// new CTS. Presence entries have a null LastKnownUri, and their CTS is set to null when
        /// the unit goes absent, which is why the removal paths null-check it.
        /// </summary>
        class LastPresenceWithCTS
        {
            public LastPresenceWithCTS(bool isPresentOnNetwork, Uri lastKnownUri, CancellationTokenSource cts)
            {
                IsPresentOnNetwork = isPresentOnNetwork;
                LastKnownUri = lastKnownUri;
                CTS = cts;
            }

            public bool IsPresentOnNetwork { get; set; }

            public Uri LastKnownUri { get; set; }

            public CancellationTokenSource CTS { get; set; }
        }

        /// <summary>
        /// Result of RetrieveContextAsyncTask. Context is set on success and
        /// DelayBeforeCallingAgain only for HTTP 503. Responsiveness is set only on failure and
        /// otherwise stays at the enum's default.
        /// </summary>
        class RetrieveContextAsyncTaskResponse
        {
            public bool DelayBeforeCallingAgain { get; set; }

            public UnitResponsiveness Responsiveness { get; set; }

            public object Context { get; set; }
        }

        static readonly ILogger Log = LoggerManager.GetLogger(typeof(ContextAndPresenceMonitor));

        static readonly TimeSpan LongCallThreshold = TimeSpan.FromSeconds(5);

        Thread _monitoringThread;

        Thread _cleanupUnawaitedTasksThread;

        /// <summary>
        /// Set by Initialize; receives the MonitoringProgressInfo reports meant for the caller.
        /// </summary>
        AsyncProducerConsumerQueue<MonitoringProgressInfo> _callerProgressQueue;

        /// <summary>
        /// Carries all three item kinds. Only the monitoring thread dequeues, while AddUnitAsync
        /// and the handlers enqueue.
        /// </summary>
        AsyncProducerConsumerQueue<object> _progressQueue = new AsyncProducerConsumerQueue<object>();
        AsyncLock _detectionDataDictionnaryAsyncLock = new AsyncLock();
        /// <summary>
        /// Keyed by uuid. Holds the URI being probed and the CTS whose token travels in every work
        /// item for that unit.
        /// </summary>
        Dictionary<string, LastPresenceWithCTS> _detectionDataDictionnary = new Dictionary<string, LastPresenceWithCTS>();

        AsyncLock _presenceDataDictionnaryAsyncLock = new AsyncLock();
        /// <summary>
        /// Keyed by uuid. Holds the last presence state seen for a unit and the CTS that controls
        /// its context monitoring.
        /// </summary>
        Dictionary<string, LastPresenceWithCTS> _presenceDataDictionnary = new Dictionary<string, LastPresenceWithCTS>();


        AsyncLock _unawaitedTasksListAsyncLock = new AsyncLock();
        /// <summary>
        /// Handler tasks started by the monitoring loop. Only the cleanup thread removes them, and
        /// only once they have finished.
        /// </summary>
        List<Task> _unawaitedTasksList = new List<Task>();

        /// <summary>
        /// Cancelled and disposed in the monitoring thread's finally block, which cuts short the
        /// cleanup thread's one-second wait.
        /// </summary>
        private CancellationTokenSource _disposeCTS = new CancellationTokenSource();

        public ContextAndPresenceMonitor()
        {
        }

        /// <summary>
        /// Starts the two background threads. Each runs its loop inside AsyncContext.Run, so that
        /// loop's own awaits resume on its thread, and both loops share the captured monitoringStop
        /// flag.
        /// </summary>
        public void Initialize(AsyncProducerConsumerQueue<MonitoringProgressInfo> callerProgressQueue)
        {
            // Set only by the monitoring thread when its loop ends. The cleanup thread reads it to
            // decide when it may stop.
            var monitoringStop = false;

            _callerProgressQueue = callerProgressQueue;

            _monitoringThread = new Thread(() => AsyncContext.Run(async () =>
            {
                try
                {
                    while (!monitoringStop)
                    {
                        Task unawaitedTaskToAdd = null;

                        // Once Dispose has called CompleteAdding and the queue is empty, this
                        // throws InvalidOperationException, which ends the loop through the catch
                        // below.
                        var progressInfo = await _progressQueue
                            .DequeueAsync();

                        var detectionProgressInfo = progressInfo as DetectionProgressInfo;
                        var presenceProgressInfo = progressInfo as PresenceProgressInfo;
                        var contextProgressInfo = progressInfo as ContextProgressInfo;

                        // Derived types are tested first. A presence or context item also casts to
                        // DetectionProgressInfo, so testing the base type first would send every
                        // item to the detection handler.
                        if (presenceProgressInfo != null)
                        {
                            unawaitedTaskToAdd = HandlePresenceProgressInfoAsync(presenceProgressInfo);
                        }
                        else if (contextProgressInfo != null)
                        {
                            unawaitedTaskToAdd = HandleContextProgressInfoAsync(contextProgressInfo);
                        }
                        else if (detectionProgressInfo != null)
                        {
                            unawaitedTaskToAdd = HandleDetectionProgressInfoAsync(detectionProgressInfo);
                        }
                        else
                        {
                            Log.Error("An unknown progressInfo was in the queue", "Initialize");
                        }

                        // The handler task is not awaited here, so one slow contact does not hold
                        // up other units. It is kept in the list so the cleanup thread can observe
                        // how it ends.
                        if (unawaitedTaskToAdd != null)
                        {
                            using (await _unawaitedTasksListAsyncLock.LockAsync())
                            {
                                _unawaitedTasksList.Add(unawaitedTaskToAdd);
                            }                            
                        }

                        unawaitedTaskToAdd = null;
                    }
                }
                catch (Exception exception)
                {
                    // InvalidOperationException is the normal end after CompleteAdding, and
                    // cancellations are expected, so only other exceptions are logged.
                    if (!(exception is InvalidOperationException) && !(exception is OperationCanceledException))
                    {
                        Log.Error(exception, "Initialize");
                    }
                }
                finally
                {
                    // Runs on any exit, so the cleanup thread stops waiting and can leave its loop
                    // once the task list is empty.
                    monitoringStop = true;
                    _disposeCTS.Cancel();
                    _disposeCTS.Dispose();
                }
            }));

            // Cleanup loop: about once a second it removes tasks that ran to completion or were
            // cancelled, and logs the exception of faulted ones before removing them.
            _cleanupUnawaitedTasksThread = new Thread(() => AsyncContext.Run(async () =>
            {
                var taskListEmpty = false;
                // Keeps running after the monitoring loop stops until a pass finds the list empty,
                // so handler tasks still running at Dispose are observed before this thread ends.
                while (!monitoringStop || !taskListEmpty)
                {
                    taskListEmpty = false;
                    using (await _unawaitedTasksListAsyncLock.LockAsync())
                    {
                        if (_unawaitedTasksList.Count > 0)
                        {
                            // Walks backwards so RemoveAt does not shift entries not yet visited.
                            // Tasks still running are left for a later pass.
                            for (int taskIndex = _unawaitedTasksList.Count - 1; taskIndex >= 0; taskIndex--)
                            {
                                switch (_unawaitedTasksList[taskIndex].Status)
                                {
                                    case TaskStatus.RanToCompletion:
                                    case TaskStatus.Canceled:
                                    {
                                        _unawaitedTasksList[taskIndex].Dispose();
                                        _unawaitedTasksList.RemoveAt(taskIndex);
                                        break;
                                    }
                                    case TaskStatus.Faulted:
                                    {
                                        try
                                        {
                                            // Awaiting a faulted task rethrows its exception so it
                                            // can be logged; the task is disposed and removed
                                            // either way.
                                            await _unawaitedTasksList[taskIndex];
                                        }
                                        catch (Exception exception)
                                        {
                                            Log.Error(exception, "Initialize");
                                        }
                                        finally
                                        {
                                            _unawaitedTasksList[taskIndex].Dispose();
                                            _unawaitedTasksList.RemoveAt(taskIndex);
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The flag becomes true only on a pass that sees the list empty, and
                            // the outer loop checks it together with monitoringStop.
                            taskListEmpty = true;
                        }
                    }

                    // This check prevents a later Task.Delay on a disposed source once the
                    // monitoring thread has stopped; a dispose that comes between the check and
                    // the Token read is caught below.
                    if (!_disposeCTS.IsCancellationRequested)
                    {
                        try
                        {
                            await Task.Delay(1000, _disposeCTS.Token);
                        }
                        catch (OperationCanceledException){}
                        catch (ObjectDisposedException){}
                    }
                }
            }));

            // Background threads do not keep the process alive if Dispose is never called.
            _monitoringThread.Name = "UnitMonitor";
            _monitoringThread.IsBackground = true;
            _monitoringThread.Start();

            _cleanupUnawaitedTasksThread.Name = "CleanUpTasks";
            _cleanupUnawaitedTasksThread.IsBackground = true;
            _cleanupUnawaitedTasksThread.Start();
        }

        /// <summary>
        /// Returns InvalidArgument for a blank urn, a blank uuid or a null uri, checked in that
        /// order. Returns Ok when monitoring starts. Returns UnknownFailure when the uuid is
        /// already monitored at the same host, and in that case nothing changes. Example: re-adding
        /// a uuid with a URI that differs only in port keeps the old entry and its old URI.
        /// </summary>
        public async Task<Result> AddUnitAsync(string uuid, Uri uri, string urn)
        {
            if (string.IsNullOrWhiteSpace(urn))
            {
                const string message = "urn is null, empty or contains white spaces";

                return new Result(GeneralResultValue.InvalidArgument, "AddUnitAsync", message);
            }

            if (string.IsNullOrWhiteSpace(uuid))
            {
                const string message = "uuid is null, empty or contains white spaces";

                return new Result(GeneralResultValue.InvalidArgument, "AddUnitAsync", message);
            }

            if (uri == null)
            {
                const string message = "uri is null";

                return new Result(GeneralResultValue.InvalidArgument, "AddUnitAsync", message);
            }

            var result = new Result(GeneralResultValue.UnknownFailure);

            // Takes the detection lock first and the presence lock second, the same order
            // RemoveUnitAsync and Dispose use.
            using (await _detectionDataDictionnaryAsyncLock.LockAsync().ConfigureAwait(false))
            {
                using (await _presenceDataDictionnaryAsyncLock.LockAsync().ConfigureAwait(false))
                {
                    var addUnitDetectionData = false;

                    LastPresenceWithCTS detectionData;
                    if (!_detectionDataDictionnary.TryGetValue(uuid, out detectionData))
                    {
                        addUnitDetectionData = true;
                    }
                    else
                    {
                        // Only the host is compared, so a change of scheme, port or path alone
                        // does not restart monitoring.
                        if (detectionData.LastKnownUri.Host != uri.Host)
                        {
                            Log.Debug(
                                $"{Log.GetCallSite("AddUnitAsync")}{Log.Separator} [Monitoring]{Log.Separator}{uuid}{Log.Separator}" +
                                    "Canceling existing monitoring object",
                                "AddUnitAsync");

                            // Cancelling the old token makes queued or running work for the old
                            // URI stop at its next token check. The presence entry is dropped so
                            // that the new round reports presence again as a first sighting.
                            detectionData.CTS.Cancel();
                            detectionData.CTS.Dispose();
                            _detectionDataDictionnary.Remove(uuid);

                            LastPresenceWithCTS checkData;
                            if (_presenceDataDictionnary.TryGetValue(uuid, out checkData))
                            {
                                if (checkData.CTS != null)
                                {
                                    checkData.CTS.Cancel();
                                    checkData.CTS.Dispose();
                                }
                                _presenceDataDictionnary.Remove(uuid);
                            }

                            addUnitDetectionData = true;
                        }
                    }

                    if (addUnitDetectionData)
                    {
                        var cts = new CancellationTokenSource();
                        var newDetectionData = new LastPresenceWithCTS(false, uri, cts);

                        // The entry is stored before the first item is queued. Its CTS supplies
                        // the token that every later item for this unit carries.
                        _detectionDataDictionnary.Add(uuid, newDetectionData);

                        await _progressQueue.EnqueueAsync(
                                new DetectionProgressInfo(uuid, uri, urn, cts.Token)).ConfigureAwait(false);

                        result = new Result(GeneralResultValue.Ok);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns Ok if the uuid was monitored and UnknownFailure otherwise. The presence entry is
        /// looked up only when a detection entry existed.
        /// </summary>
        public async Task<Result> RemoveUnitAsync(string uuid)
        {
            if (string.IsNullOrWhiteSpace(uuid))
            {
                const string message = "uuid is null, empty or contains white spaces";

                return new Result(GeneralResultValue.InvalidArgument, "RemoveUnitAsync", message);
            }

            var result = new Result(GeneralResultValue.UnknownFailure);

            using (await _detectionDataDictionnaryAsyncLock.LockAsync().ConfigureAwait(false))
            {
                using (await _presenceDataDictionnaryAsyncLock.LockAsync().ConfigureAwait(false))
                {
                    LastPresenceWithCTS oldDetectionData;

                    if (_detectionDataDictionnary.TryGetValue(uuid, out oldDetectionData))
                    {
                        // Entries are removed and their sources cancelled while both locks are
                        // held, so a presence handler that gets the lock afterwards sees a
                        // cancelled token at its post-lock check.
                        _detectionDataDictionnary.Remove(uuid);

                        if (oldDetectionData.CTS != null)
                        {
                            oldDetectionData.CTS.Cancel();
                            oldDetectionData.CTS.Dispose();
                        }

                        LastPresenceWithCTS oldPresenceData;
                        if (_presenceDataDictionnary.TryGetValue(uuid, out oldPresenceData))
                        {
                            _presenceDataDictionnary.Remove(uuid);

                            if (oldPresenceData.CTS != null)
                            {
                                oldPresenceData.CTS.Cancel();
                                oldPresenceData.CTS.Dispose();
                            }
                        }

                        result = new Result(GeneralResultValue.Ok);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Requires Initialize to have run, because the thread fields are joined here. Completing
        /// the queue ends the monitoring thread's dequeue loop; its finally cancels _disposeCTS,
        /// which lets the cleanup thread finish, and Join waits for both threads.
        /// </summary>
        public void Dispose()
        {
            using (_detectionDataDictionnaryAsyncLock.Lock())
            {
                using (_presenceDataDictionnaryAsyncLock.Lock())
                {
                    // No null check is needed here: detection sources are created only in
                    // AddUnitAsync, always non-null.
                    foreach (var keyValuePair in _detectionDataDictionnary)
                    {
                        keyValuePair.Value.CTS.Cancel();
                        keyValuePair.Value.CTS.Dispose();
                    }

                    foreach (var keyValuePair in _presenceDataDictionnary)
                    {
                        if (keyValuePair.Value.CTS != null)
                        {
                            keyValuePair.Value.CTS.Cancel();
                            keyValuePair.Value.CTS.Dispose();
                        }
                    }

                    _detectionDataDictionnary.Clear();
                    _presenceDataDictionnary.Clear();

                    _progressQueue.CompleteAdding();

                    _monitoringThread.Join();
                    _cleanupUnawaitedTasksThread.Join();
                }
            }
        }

        /// <summary>
        /// This task contacts the unit until it get a response (true or false)
        /// or the monitoring is canceled.
        /// </summary>
        private async Task HandleDetectionProgressInfoAsync(DetectionProgressInfo detectionProgressInfo)
        {
            // if the call got delayed in the Task thread queue and we have
            // to cancel it, then cancel it. But we don't want to wait to be
            // in the queue to cancel it, so pushing the cancel test at task beging.            
            detectionProgressInfo.MonitoringCancelToken.ThrowIfCancellationRequested();

            var unitTypeUrn = detectionProgressInfo.Urn;
            var uuid = detectionProgressInfo.Uuid;
            var uri = detectionProgressInfo.Uri;

            // Each attempt gets up to three seconds to make contact, with one second between
            // attempts, and three failures in a row mark the unit as lost. Example: a unit that
            // never answers is reported absent after 3 s + 1 s + 3 s + 1 s + 3 s, about 11
            // seconds.
            var maxContactTimeout = TimeSpan.FromSeconds(3);
            var isPresent = false;
            var notifyProgressDone = false;
            var consecutiveFailureCount = 0;
            var contactInterval = TimeSpan.FromSeconds(1);

            // A new lifetime scope is opened for each round, so the contact client resolved from
            // it belongs to this round only.
            using (var scope = IoCContainer.Instance.BeginLifetimeScope())
            {
                var unitContactClient = scope.Resolve<IUnitContactClient>();

                try
                {
                    // A round ends on the first success, on the third failure, or when the
                    // monitoring token is cancelled.
                    while (!notifyProgressDone &&
                        !detectionProgressInfo.MonitoringCancelToken.IsCancellationRequested)
                    {
                        var contactSucceeded = false;

                        try
                        {
                            // for each attempt, treat the timeout as non-failure
                            // by looping again, allowing us to catch the cancellation
                            // when asked.
                            using (var timeoutCancelSource =
                                new CancellationTokenSource(maxContactTimeout))
                            {
                                // The linked token trips on either the three-second timeout or the
                                // unit's monitoring token, and the catch below tells the two
                                // apart.
                                using (var linkedCancelSource =
                                    CancellationTokenSource
                                    .CreateLinkedTokenSource(detectionProgressInfo
                                    .MonitoringCancelToken, timeoutCancelSource.Token))
                                {
                                    Log.Debug(
                                        $"{Log.GetCallSite("HandleDetectionProgressInfoAsync")}" +
                                            $"{Log.Separator}[Monitoring-internal]{Log.Separator}" +
                                            $"{uuid}{Log.Separator}" +
                                            "Calling ContactUnitAsync",
                                        "HandleDetectionProgressInfoAsync");

                                    var contactResult = await unitContactClient.ContactUnitAsync(unitTypeUrn, uri,
                                        linkedCancelSource.Token).ConfigureAwait(false);

                                    Log.Debug(
                                        $"{Log.GetCallSite("HandleDetectionProgressInfoAsync")}" +
                                            $"{Log.Separator}[Monitoring-internal]{Log.Separator}" +
                                            $"{uuid}{Log.Separator}" +
                                            "ContactUnitAsync completed",
                                        "HandleDetectionProgressInfoAsync");

                                    // A call that completes with PresentOnNetwork false counts as
                                    // a failure, just like a timeout.
                                    contactSucceeded = contactResult.PresentOnNetwork;
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // let the outer catch handle the cancellation
                            detectionProgressInfo.MonitoringCancelToken.ThrowIfCancellationRequested();

                            Log.Debug(
                                $"{Log.GetCallSite("HandleDetectionProgressInfoAsync")}" +
                                $"{Log.Separator}[Monitoring-internal]{Log.Separator}" +
                                $"{uuid}{Log.Separator}" +
                                "ContactUnitAsync timed-out",
                                "HandleDetectionProgressInfoAsync");
                        }

                        // A single success is enough to report the unit present, whereas absence
                        // takes three failures in a row.
                        if (contactSucceeded)
                        {
                            consecutiveFailureCount = 0;

                            Log.Debug(
                                $"{Log.GetCallSite("HandleDetectionProgressInfoAsync")}" +
                                $"{Log.Separator}[Monitoring-internal]{Log.Separator}" +
                                $"{uuid}{Log.Separator}" +
                                "Unit contact succeeded",
                                "HandleDetectionProgressInfoAsync");

                            isPresent = true;
                            notifyProgressDone = true;
                        }
                        else
                        {
                            Log.Debug(
                                $"{Log.GetCallSite("HandleDetectionProgressInfoAsync")}" +
                                $"{Log.Separator}[Monitoring-internal]{Log.Separator}" +
                                $"{uuid}{Log.Separator}" +
                                "Unit contact failed",
                                "HandleDetectionProgressInfoAsync");

                            ++consecutiveFailureCount;
                            if (consecutiveFailureCount >= 3)
                            {
                                Log.Debug(
                                     $"{Log.GetCallSite("HandleDetectionProgressInfoAsync")}" +
                                        $"{Log.Separator}[Monitoring]{Log.Separator}" +
                                        $"{uuid}{Log.Separator}" +
                                        "Unit contact failed - considered lost",
                                    "HandleDetectionProgressInfoAsync");

                                isPresent = false;
                                notifyProgressDone = true;
                            }
                        }

                        if (notifyProgressDone)
                        {
                            // The presence item goes back through the internal queue to the
                            // presence handler, which decides whether anything changed.
                            await _progressQueue.EnqueueAsync(
                                new PresenceProgressInfo(detectionProgressInfo, isPresent),
                                detectionProgressInfo.MonitoringCancelToken).ConfigureAwait(false);
                        }

                        // Also delays after the final attempt, so the next round starts at least
                        // one second after this one reported.
                        await Task.Delay(contactInterval, detectionProgressInfo.MonitoringCancelToken)
                            .ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // monitoring was canceled, nothing to report
                }
                catch (Exception exception)
                {
                    // Other exceptions are logged, and the round still ends with the requeue
                    // below.
                    Log.Error(exception, "HandleDetectionProgressInfoAsync");
                }
            }

            // queue the detection again so the unit keeps being monitored
            await _progressQueue.EnqueueAsync(detectionProgressInfo,
                detectionProgressInfo.MonitoringCancelToken).ConfigureAwait(false);            
        }

        /// <summary>
        /// Starts or stops the context monitoring based on the unit's presence
        /// on the network and reports presence changes.
        /// </summary>
        private async Task HandlePresenceProgressInfoAsync(PresenceProgressInfo presenceProgressInfo)
        {
            // if the call got delayed in the Task thread queue and we have
            // to cancel it, then cancel it. But we don't want to wait to be
            // in the queue to cancel it, so pushing the cancel test at task beging.            
            presenceProgressInfo.MonitoringCancelToken.ThrowIfCancellationRequested();

            var reportProgress = false;
            // Waiting for the lock can be cancelled by the unit's token. The token is checked
            // again once the lock is held, because RemoveUnitAsync may have cancelled it during
            // the wait.
            using (await _presenceDataDictionnaryAsyncLock.LockAsync(
                    presenceProgressInfo.MonitoringCancelToken)
                .ConfigureAwait(false))
            {
                presenceProgressInfo.MonitoringCancelToken.ThrowIfCancellationRequested();

                LastPresenceWithCTS oldPresenceData;
                if (_presenceDataDictionnary.TryGetValue(presenceProgressInfo.Uuid, out oldPresenceData))
                {
                    // no changes, don't report progress or call the context monitoring
                    if (oldPresenceData.IsPresentOnNetwork == presenceProgressInfo.IsPresentOnNetwork)
                    {
                        return;
                    }

                    oldPresenceData.IsPresentOnNetwork = presenceProgressInfo.IsPresentOnNetwork;

                    // start the context monitoring when the unit appears, cancel it when the unit is gone
                    if (presenceProgressInfo.IsPresentOnNetwork)
                    {
                        // A fresh source is created for each appearance, so the context monitoring
                        // started now is cancelled at the next change to absent.
                        oldPresenceData.CTS = new CancellationTokenSource();
                        await _progressQueue.EnqueueAsync(
                            new ContextProgressInfo(presenceProgressInfo, oldPresenceData.CTS.Token),
                            presenceProgressInfo.MonitoringCancelToken).ConfigureAwait(false);
                    }
                    else if (oldPresenceData.CTS != null)
                    {
                        oldPresenceData.CTS.Cancel();
                        oldPresenceData.CTS.Dispose();
                        oldPresenceData.CTS = null;
                    }

                    reportProgress = true;
                }
                else
                {
                    // First sighting: it is always reported, even when the unit is absent. The new
                    // entry's source supplies a token to a context item only if the unit is
                    // present now.
                    oldPresenceData = new LastPresenceWithCTS(
                        presenceProgressInfo.IsPresentOnNetwork, null, new CancellationTokenSource());

                    _presenceDataDictionnary.Add(presenceProgressInfo.Uuid, oldPresenceData);

                    reportProgress = true;

                    if (presenceProgressInfo.IsPresentOnNetwork)
                    {
                        await _progressQueue.EnqueueAsync(
                            new ContextProgressInfo(presenceProgressInfo, oldPresenceData.CTS.Token),
                            presenceProgressInfo.MonitoringCancelToken).ConfigureAwait(false);
                    }
                }
            }

            // Runs after the presence lock is released, so waiting on the caller queue does not
            // hold that lock. Responsiveness and context are null because this report covers
            // presence only.
            if (reportProgress)
            {
                var reportProgressInfo = new MonitoringProgressInfo(
                    presenceProgressInfo.Uuid, presenceProgressInfo.IsPresentOnNetwork, presenceProgressInfo.Uri, null, null);

                await _callerProgressQueue.EnqueueAsync(reportProgressInfo,
                    presenceProgressInfo.MonitoringCancelToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Turns the outcome of one context request into a response instead of throwing. HTTP 503
        /// is treated as the unit being busy, and any other exception, cancellation included, as
        /// the unit being in error.
        /// </summary>
        private async Task<RetrieveContextAsyncTaskResponse>
            RetrieveContextAsyncTask(string uuid,
                IContextRetriever contextRetriever,
                CancellationToken cancelToken)
        {
            var response = new RetrieveContextAsyncTaskResponse();

            try
            {
                response.Context = await contextRetriever.RetrieveNewContextAsync(cancelToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                var webServiceException = exception as WebServiceException;
                if (webServiceException != null)
                {
                    // Returns before the in-error handling, leaving Context null.
                    if (webServiceException.StatusCode == 503)
                    {
                        Log.Debug(
                            $"{Log.GetCallSite("RetrieveContextAsyncTask")}" +
                                $"{Log.Separator}[Monitoring-internal]{Log.Separator}" +
                                $"{uuid}{Log.Separator}" +
                                "Context retrieval - server returned HTTP 503 - server busy",
                            "RetrieveContextAsyncTask");

                        response.DelayBeforeCallingAgain = true;
                        response.Responsiveness = UnitResponsiveness.SlowToRespond;
                        return response;
                    }
                }

                response.Responsiveness = UnitResponsiveness.InError;

                var exceptionMessages = new System.Text.StringBuilder();
                Exception recursiveException = exception;

                // Joins the message of the exception and of each inner exception with " - ". For
                // example, an outer "A" wrapping "B" gives "A - B".
                do
                {
                    exceptionMessages.Append(recursiveException.Message);
                    recursiveException = recursiveException.InnerException;
                    if (recursiveException != null)
                    {
                        exceptionMessages.Append(" - ");
                    }
                } while (recursiveException != null);

                Log.Debug(
                    $"{Log.GetCallSite("RetrieveContextAsyncTask")}" +
                        $"{Log.Separator}[Monitoring-internal]{Log.Separator}" +
                        $"{uuid}{Log.Separator}" +
                        $"await GetAsync threw an exception: {exceptionMessages.ToString()}",
                    "RetrieveContextAsyncTask");
            }

            return response;
        }

        private static readonly Action<object> CancellationAction = obj => (obj as TaskCompletionSource<bool>).TrySetResult(true);
    }
}
