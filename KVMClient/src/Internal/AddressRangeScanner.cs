using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Utilities.Internal.Shared;

namespace KVMClient.Internal
{
    /// <summary>
    /// Contacts every address once per unit type, with bounded concurrency, and reports units
    /// found.
    /// </summary>
    internal class AddressRangeScanner
    {
        // Type member field(s)
        #region Private fields

        private static readonly ILogger Log = LoggerManager.GetLogger(typeof(AddressRangeScanner));
        #endregion // Private fields

        #region Static methods

        /// <summary>
        /// Runs the address range scanner asynchronnously, populating the given unit discovery progress accordingly.
        /// </summary>
        /// <param name="unitTypeUrns">URNS of unit types to scan for.</param>
        /// <param name="addressRange">The network address range to scan for units.</param>
        /// <param name="cancellationToken">Scanning cancellation toke.</param>
        /// <param name="unitContactMaxWait">Maximum time period allowed per unit contact client.</param>        
        /// <param name="maxConcurrentContactAttempts">Maximum number of concurrent unit contact attempts performed.</param>
        /// <param name="discoveryProgress">Reference to the unit discovery progress to be updated.</param>
        /// <param name="scanProgress">Reference to the network address range scanning progress to be updated.</param>
        /// <returns>Number of units found.</returns>
        public static async Task<int> ScanAsync(List<string> unitTypeUrns, IEnumerable<Uri> addressRange,
            CancellationToken cancellationToken, TimeSpan unitContactMaxWait, int maxConcurrentContactAttempts,
            IProgress<UnitDiscoveryEntry> discoveryProgress, IProgress<UnitIPProgressInfo> scanProgress)
        {
            string exMsg = "unit type URN must contain non-whitespace characters";

            // Throws NullReferenceException, not ArgumentException, if the list itself is null.
            foreach (var urn in unitTypeUrns)
            {
                if (String.IsNullOrWhiteSpace(urn))
                {
                    throw new ArgumentException(exMsg, "unitTypeUrns");
                }
            }

            exMsg = "address range can't be null";

            if (addressRange == null)
            {
                throw new ArgumentNullException("addressRange", exMsg);
            }

            exMsg = "unit contact max wait duration must be a positive value";

            if (unitContactMaxWait <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("unitContactMaxWait", exMsg);
            }

            exMsg = "Number of concurrent unit contact attempts must be a positive value";

            if (maxConcurrentContactAttempts <= 0)
            {
                throw new ArgumentOutOfRangeException("maxConcurrentContactAttempts", exMsg);
            }

            exMsg = "Progress notification object can't be null";

            if (discoveryProgress == null)
            {
                throw new ArgumentNullException("progress", exMsg);
            }

            // Fails early when cancellation is requested before any work starts.
            cancellationToken.ThrowIfCancellationRequested();            
            int unitsFound = 0;
            List<Task<UnitPresenceEntry>> activeTasks = new List<Task<UnitPresenceEntry>>();
            int scansCompleted = 0;
            // Assumes the range is an IPV4AddressRange; any other IEnumerable fails this cast. For
            // example, 254 usable addresses and 2 types give a total of 508.
            int totalScanCount = ((IPV4AddressRange) addressRange).UsableAddressCount * unitTypeUrns.Count;

            // Maps every task to the array of all tasks for the same address, so a hit can cancel
            // the other types.
            Dictionary<Task<UnitPresenceEntry>, TaskProcessingEntry[]> siblingTasksByTask = new Dictionary<Task<UnitPresenceEntry>, TaskProcessingEntry[]>();
            IEnumerator<Uri> uriEnumerator = addressRange.GetEnumerator();
            bool anyAddressRemaining = true;

            // We are done if we've scanned all units available or user has cancelled
            while (!cancellationToken.IsCancellationRequested &&
                (anyAddressRemaining || activeTasks.Count > 0))
            {
                // Scan the entire address range; one address at a time is always let through, even
                // when its unit types outnumber the allowed concurrent attempts.
                while (anyAddressRemaining && (activeTasks.Count == 0 || maxConcurrentContactAttempts - activeTasks.Count >= unitTypeUrns.Count))
                {
                    anyAddressRemaining = uriEnumerator.MoveNext();

                    if (anyAddressRemaining)
                    {
                        var siblingTasks = new List<TaskProcessingEntry>();

                        // Start async web service contact activity
                        foreach (var unitTypeUrn in unitTypeUrns)
                        {
                            // Create data structure to hold task, timeout and link tokens & disposables
                            TaskProcessingEntry tpe = new TaskProcessingEntry();
                            // Each contact gets its own timeout, linked with the caller's token so
                            // either one stops it.
                            tpe.TimeoutTokenSource = new CancellationTokenSource(unitContactMaxWait);
                            tpe.LinkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(tpe.TimeoutTokenSource.Token, cancellationToken);                            
                            
                            // Resolved as Owned so disposing the entry releases the client and its
                            // lifetime scope.
                            tpe.FirstContactClient = IoCContainer.Instance.Resolve<Autofac.Features.OwnedInstances.Owned<IUnitFirstContactClient>>();
                            // Each contact uses the https scheme whatever scheme the range yields.
                            var uri = uriEnumerator.Current.WithScheme("https");
                            tpe.Task = tpe.FirstContactClient.Value.ContactUnitAsync(unitTypeUrn, uri, tpe.LinkedTokenSource.Token);
                            
                            activeTasks.Add(tpe.Task);
                            siblingTasks.Add(tpe);
                        }

                        // Create structure that will allow to easily find all sibling tasks
                        TaskProcessingEntry[] siblingTasksArray = siblingTasks.ToArray();

                        foreach (var siblingTask in siblingTasks)
                        {
                            siblingTasksByTask.Add(siblingTask.Task, siblingTasksArray);
                        }
                    }
                }

                if (activeTasks.Count > 0)
                {
                    var finishedTask = await Task.WhenAny(activeTasks).ConfigureAwait(false);

                    activeTasks.Remove(finishedTask);
                    // Counts every finished contact, including canceled and faulted ones, so
                    // scansCompleted reaches totalScanCount only when all have finished.
                    // scanProgress is not null-checked.
                    scanProgress.Report(new UnitIPProgressInfo(++scansCompleted, totalScanCount));

                    TaskProcessingEntry[] siblingTask;

                    if (siblingTasksByTask.TryGetValue(finishedTask, out siblingTask))
                    {
                        // Dispose all the siblings ASAP (always needed to be called even if not required in unit contact client!)
                        foreach (var tpe in siblingTask)
                        {
                            // Only dispose the finishedTask resources - others are handled later
                            if (tpe.Task == finishedTask)
                            {
                                tpe.LinkedTokenSource.Dispose();
                                tpe.LinkedTokenSource = null;
                                tpe.TimeoutTokenSource.Dispose();
                                tpe.TimeoutTokenSource = null;
                                tpe.FirstContactClient.Dispose();
                                tpe.FirstContactClient = null;
                            }
                        }

                        // Faulted or canceled contacts are skipped silently, and Result is read
                        // only on success so no exception is rethrown.
                        if (!finishedTask.IsFaulted && !finishedTask.IsCanceled)
                        {
                            var pingTaskResult = finishedTask.Result;

                            // A hit needs presence, a non-blank UUID, and a type that is one of
                            // those scanned.
                            if (pingTaskResult.PresentOnNetwork && 
                                !String.IsNullOrWhiteSpace(pingTaskResult.Uuid) &&
                                unitTypeUrns.Contains(pingTaskResult.UnitTypeUrn))
                            {
                                // We've discovered a unit - cancel any other per-unit sibling tasks
                                foreach (var tpe in siblingTask)
                                {
                                    // Already finished siblings have a null source and are
                                    // skipped. Cancelling only the timeout source also triggers
                                    // the linked token.
                                    if (tpe.TimeoutTokenSource != null)
                                    {
                                        tpe.TimeoutTokenSource.Cancel();
                                    }
                                }

                                discoveryProgress.Report(new UnitDiscoveryEntry(pingTaskResult.UnitTypeUrn, pingTaskResult.Uuid, pingTaskResult.Uri));
                                ++unitsFound;
                            }
                        }
                    }
                    else
                    {
                        Log.Error("Completed task not found in active task dictionary!", "ScanAsync");
                    }
                }
            }

            // Cancelled contacts still running are waited for before their resources are disposed.
            try
            {
                await Task.WhenAll(activeTasks).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }

            // Cleanup any allocated resources
            foreach (var tpes in siblingTasksByTask.Values)
            {
                foreach (var tpe in tpes)
                {
                    if (tpe.TimeoutTokenSource != null)
                    {
                        tpe.TimeoutTokenSource.Dispose();
                    }

                    if (tpe.LinkedTokenSource != null)
                    {
                        tpe.LinkedTokenSource.Dispose();
                    }

                    if (tpe.FirstContactClient != null)
                    {
                        tpe.FirstContactClient.Dispose();
                    }
                }
            }

            siblingTasksByTask.Clear();
            // Cleanup above runs before this check, so resources are released even when
            // cancellation throws.
            cancellationToken.ThrowIfCancellationRequested();

            return unitsFound;
        }
        #endregion // Static methods

        #region Nested Types

        /// <summary>
        /// Holds one contact attempt and the disposables it owns; fields are set to null once they
        /// are disposed so they are never disposed twice.
        /// </summary>
        internal class TaskProcessingEntry
        {            
            public Task<UnitPresenceEntry> Task { get; set; }
            public CancellationTokenSource TimeoutTokenSource { get; set; }
            public CancellationTokenSource LinkedTokenSource { get; set; }
            public Autofac.Features.OwnedInstances.Owned<IUnitFirstContactClient> FirstContactClient { get; set; }
        }
        #endregion // Nested Types
    }    
}
