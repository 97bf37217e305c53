namespace KVMClient
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Net.NetworkInformation;
	using System.Threading;
	using System.Threading.Tasks;
	using Autofac;
	using Extio3.Types;
	using Nito.AsyncEx;
	using KVMClient.Internal;
	using Utilities.Internal.Shared;
	using ServiceStack;
	using ServiceStack.Text;

	/// <summary>
	/// Manages device with Extio3 extenders monitoring.
	/// </summary>
	internal sealed class UnitsMonitor : IUnitsMonitor, IDisposable, IExcludedUnits
	{
		private static readonly int ArtificialUnitCountLimit = 0;
		private static readonly ILogger Log = LoggerManager.GetLogger(typeof(UnitsMonitor));
		private ContextAndPresenceMonitor contextAndPresenceMonitor;
		private object excludedSnapshotsByUuidSyncLock = new object();
		private Dictionary<string, EditableUnitSnapshot> excludedSnapshotsByUuid = new Dictionary<string, EditableUnitSnapshot>();
		private object uuidSyncLock = new object();
		private SortedSet<string> uuids = new SortedSet<string>();
		private object addressesSyncLock = new object();
		private SortedSet<string> addresses = new SortedSet<string>();
		private object rangesSyncLock = new object();
		private List<IPV4AddressRange> ranges = new List<IPV4AddressRange>();
		private IProgress<UnitProgressSnapshot> externalSnapshotProgress;
		private Progress<UnitDiscoveryEntry> discoveryProgress = new Progress<UnitDiscoveryEntry>();
		private AsyncProducerConsumerQueue<MonitoringProgressInfo> monitoringProgressQueue = new AsyncProducerConsumerQueue<MonitoringProgressInfo>();
		private Thread monitoringQueueThread;
		private CancellationTokenSource monitoringCancelSource = new CancellationTokenSource();
		private bool isSuspended = false;
		private Dictionary<string, EditableUnitSnapshot> snapshotsByUuid = new Dictionary<string, EditableUnitSnapshot>();
		private object snapshotsByUuidSyncLock = new object();
		private AsyncLock recordingAsyncLock = new AsyncLock();
		private TextWriter recordingWriter;
		private TextReader recordingReader;
		private CancellationTokenSource playbackCancelSource;
		private bool isPlaybackTimingReproduced = true;
		private int detectedUnitCount;

		/// <summary>
		/// Initializes a new instance of the <see cref="UnitsMonitor"/> class.
		/// </summary>
		/// <param name="contextAndPresenceMonitor">The extio3 context and presence monitor.</param>
		internal UnitsMonitor(ContextAndPresenceMonitor contextAndPresenceMonitor)
		{
			this.contextAndPresenceMonitor = contextAndPresenceMonitor;
			this.contextAndPresenceMonitor.Initialize(this.monitoringProgressQueue);
			this.discoveryProgress.ProgressChanged += this.DiscoveryProgressChangedHandler;
			this.monitoringQueueThread = this.StartMonitorUnitsThread(this.monitoringCancelSource.Token);
		}

		/// <summary>
		/// Gets the unit exclusion management interface.
		/// </summary>
		public IExcludedUnits Exclusion
		{
			get { return this; }
		}

		/// <summary>
		/// Gets the current state of known units.
		/// </summary>
		public UnitSnapshot[] Units
		{
			get
			{
				lock (this.snapshotsByUuidSyncLock)
				{
					UnitSnapshot[] result = new UnitSnapshot[this.snapshotsByUuid.Count];
					int current = 0;

					foreach (var snapshot in this.snapshotsByUuid.Values)
					{
						result[current++] = snapshot.AsUnitSnapshot();
					}

					return result;
				}
			}
		}

		/// <summary>
		/// Gets the progress object that receives notifications of found devices.
		/// </summary>
		internal IProgress<UnitDiscoveryEntry> DiscoveryProgress
		{
			get { return this.discoveryProgress; }
		}

		/// <summary>
		/// Gets the collection of excluded unit UUIDs.
		/// </summary>
		public string[] ExcludedUuids
		{
			get {
				lock (this.uuidSyncLock)
				{
					var result = new string[this.uuids.Count];
					// A copy is returned so callers can't alter the sorted set or race with its
					// lock.
					this.uuids.CopyTo(result);
					return result;
				}
			}
		}

		/// <summary>
		/// Gets the collection of ip addresses excluded by address.
		/// </summary>
		public string[] ExcludedAddresses
		{
			get {
				lock (this.addressesSyncLock)
				{
					var result = new string[this.addresses.Count];
					this.addresses.CopyTo(result);
					return result;
				}
			}
		}

		/// <summary>
		/// Gets the collection of excluded ip address ranges expressed as Ip/bits pairs.
		/// </summary>
		public string[] ExcludedRanges
		{
			get
			{
				lock(this.rangesSyncLock)
				{
					var result = new List<string>();
					foreach (var range in this.ranges)
					{
						result.Add(range.ToString());
					}

					return result.ToArray();
				}
			}
		}

		/// <summary>
		/// Add a collection of units for immediate exclusion.
		/// </summary>
		/// <param name="uuids">The uuids.</param>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>Awaitable task.</returns>
		public async Task ExcludeUuidsAsync(IEnumerable<string> uuids, CancellationToken cancelToken)
		{
			var taskList = new List<Task>();
			foreach (var uuid in uuids)
			{
				taskList.Add(this.ExcludeUuidAsync(uuid, cancelToken));
			}

			// All exclusions start at once; each valid new entry triggers its own scan, and any
			// invalid address makes the combined task fault.
			await Task.WhenAll(taskList).ConfigureAwait(false);
		}

		/// <summary>
		/// Adds a uuid for immediate exclusion.
		/// Any currently detected unit with a matching uuid will be immediately excluded
		/// and never monitored going forward.
		/// </summary>
		/// <remarks>
		/// Exclusion overrides anything in the <see cref="RuntimeParameters.IncludedUuids"/> collection.
		/// </remarks>
		/// <param name="uuid">The uuids.</param>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>Awaitable task.</returns>
		public async Task ExcludeUuidAsync(string uuid, CancellationToken cancelToken)
		{
			// Blank uuids are refused here because the exclusion checks also throw on them.
			if (string.IsNullOrWhiteSpace(uuid))
			{
				throw new ArgumentException("uuid is null or empty", "uuid");
			}
			
			var added = false;
			lock (this.uuidSyncLock)
			{
				added = this.uuids.Add(uuid);
			}

			if (added)
			{
				await this.ExcludeUnitsAsync(cancelToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Removes a uuid from the exclusion list.
		/// Any previously excluded unit whose address matches the given Uuid
		/// will be un-excluded and resume normal monitoring.
		/// </summary>
		/// <param name="uuid">The ip address.</param>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>True if the address was removed from the ip addresses collection.</returns>
		public async Task<bool> RestoreUuidAsync(string uuid, CancellationToken cancelToken)
		{
			if (string.IsNullOrWhiteSpace(uuid))
			{
				throw new ArgumentException("uuid is null or empty", "uuid");
			}

			var removed = false;
			lock (this.uuidSyncLock)
			{
				removed = this.uuids.Remove(uuid);
			}

			if (removed)
			{
				await this.RestoreUnitsAsync(cancelToken).ConfigureAwait(false);
			}

			return removed;
		}

		/// <summary>
		/// Adds a given collection of ip address for immediate exclusion.
		/// Any currently detected unit with a matching ip address will be immediately excluded
		/// and never monitored going forward.
		/// </summary>
		/// <remarks>
		/// Exclusion overrides anything in the <see cref="RuntimeParameters.IncludedAddresses"/> collection.
		/// </remarks>
		/// <param name="addresses">The ip addresses.</param>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>Awaitable task.</returns>
		public async Task ExcludeIpAddressesAsync(IEnumerable<string> addresses, CancellationToken cancelToken)
		{
			var taskList = new List<Task>();
			foreach (var address in addresses)
			{
				taskList.Add(this.ExcludeIpAddressAsync(address, cancelToken));
			}

			await Task.WhenAll(taskList).ConfigureAwait(false);
		}

		/// <summary>
		/// Adds a given ip address for immediate exclusion.
		/// Any currently detected unit with a matching ip address will be immediately excluded
		/// and never monitored going forward.
		/// </summary>
		/// <remarks>
		/// Exclusion overrides anything in the <see cref="RuntimeParameters.IncludedAddresses"/> collection.
		/// </remarks>
		/// <param name="address">The ip address.</param>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>Awaitable task.</returns>
		public async Task ExcludeIpAddressAsync(string address, CancellationToken cancelToken)
		{
			if (string.IsNullOrWhiteSpace(address))
			{
				throw new ArgumentException("address is null or empty", "address");
			}

			char splitChar = '.';
			var bytes = address.Split(splitChar);
			if (bytes.Length == 4)
			{
				for (var index = 0; index < bytes.Length; ++index)
				{
					byte newB = 0;
					if (!byte.TryParse(bytes[index], out newB))
					{
						throw new ArgumentException(string.Format("address ({0}) is invalid", address), "address");
					}
				}
			}
			else
			{
				throw new ArgumentException(string.Format("address ({0}) is invalid", address), "address");
			}

			var added = false;
			lock (this.addressesSyncLock)
			{
				added = this.addresses.Add(address);
			}

			if (added)
			{
				await this.ExcludeUnitsAsync(cancelToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Removes an ip address from the exclusion list.
		/// Any previously excluded unit whose address matches the given address
		/// will be un-excluded and resume normal monitoring.
		/// </summary>
		/// <param name="address">The ip address.</param>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>True if the address was removed from the ip addresses collection.</returns>
		public async Task<bool> RestoreIpAddressAsync(string address, CancellationToken cancelToken)
		{
			if (string.IsNullOrWhiteSpace(address))
			{
				throw new ArgumentException("address is null or empty", "address");
			}

			var removed = false;
			lock (this.addressesSyncLock)
			{
				removed = this.addresses.Remove(address);
			}

			if (removed)
			{
				await this.RestoreUnitsAsync(cancelToken).ConfigureAwait(false);
			}

			return removed;
		}

		/// <summary>
		/// Excludes ip addresses in some range.
		/// </summary>
		/// <param name="ranges">The ip addresses.</param>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>Awaitable task.</returns>
		public async Task ExcludeIpAddressRangesAsync(IEnumerable<string> ranges, CancellationToken cancelToken)
		{
			var taskList = new List<Task>();
			foreach (var range in ranges)
			{
				taskList.Add(this.ExcludeIpAddressRangeAsync(range, cancelToken));
			}

			await Task.WhenAll(taskList).ConfigureAwait(false);
		}

		/// <summary>
		/// Excludes ip addresses in some range.
		/// </summary>
		/// <remarks>
		/// Exclusion overrides anything in the <see cref="RuntimeParameters.IncludedRanges"/> collection.
		/// </remarks>
		/// <param name="range">The ip addresses range .</param>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>Awaitable task.</returns>
		public async Task ExcludeIpAddressRangeAsync(string range, CancellationToken cancelToken)
		{
			var added = false;
			lock(this.rangesSyncLock)
			{
				IPV4AddressRange newRange;
				// Text that doesn't parse as a range is dropped without error; duplicates are
				// added again.
				if (IPV4AddressRange.TryParse(range, out newRange))
				{
					this.ranges.Add(newRange);
					added = true;
				}
			}

			if (added)
			{
				await this.ExcludeUnitsAsync(cancelToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Removes an ip address range from the exclusion list.
		/// Any previously excluded unit whose address matches within the given address range
		/// will be un-excluded and resume normal monitoring.
		/// </summary>
		/// <param name="range">The ip addresses range .</param>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>True if the address was removed from the ip addresses range collection.</returns>
		public async Task<bool> RestoreIpAddressRangeAsync(string range, CancellationToken cancelToken)
		{
			var removed = false;

			lock (this.rangesSyncLock)
			{
				IPV4AddressRange foundRange = null;
				foreach (var r in this.ranges)
				{
					// Ranges match by their string form; if duplicates exist the last one found is
					// removed and the others stay.
					if (r.ToString() == range)
					{
						foundRange = r;
					}
				}

				if (foundRange != null)
				{
					removed = this.ranges.Remove(foundRange);
				}
			}

			if (removed)
			{
				await this.RestoreUnitsAsync(cancelToken).ConfigureAwait(false);
			}

			return removed;
		}

		/// <summary>
		/// Restores all exclusions.
		/// </summary>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>Awaitable task.</returns>
		public async Task RestoreAllAsync(CancellationToken cancelToken)
		{
			lock(this.uuidSyncLock)
			{
				this.uuids.Clear();
			}

			lock (this.addressesSyncLock)
			{
				this.addresses.Clear();
			}

			lock (this.rangesSyncLock)
			{
				this.ranges.Clear();
			}

			await this.RestoreUnitsAsync(cancelToken).ConfigureAwait(false);
		}

		/// <inheritdoc/>
		public void RegisterProgress(IProgress<UnitProgressSnapshot> progress)
		{
			// Only one progress object can be registered; a second registration throws until the
			// first is unregistered.
			if (Interlocked.CompareExchange(ref this.externalSnapshotProgress, progress, null) != null)
			{
				var errMsg = "Progress object already registered.";
				Log.Error(errMsg, "RegisterProgress");
				throw new InvalidOperationException(errMsg);
			}
		}

		/// <inheritdoc/>
		public void UnregisterProgress(IProgress<UnitProgressSnapshot> progress)
		{
			// Unregistering requires the same instance that was registered.
			if (Interlocked.CompareExchange(ref this.externalSnapshotProgress, null, progress) != progress)
			{
				var errMsg = "Registered progress object (if any) doesn't match the passed-in progress object to un-register.";
				Log.Error(errMsg, "UnregisterProgress");
				throw new InvalidOperationException(errMsg);
			}
		}

		/// <summary>
		/// Takes a IP address and probes it to find out if there's a unit there, and if it's the proper type.
		/// This also adds a found unit to the monitored units.
		/// </summary>
		/// <returns>A value indicating whether the ip address was the host of a unit, and whether it was added successfully.</returns>
		/// <param name="unitTypeUrn">The Urn of the Extio3 unit to probe for.</param>
		/// <param name="uri">The ip address to probe.</param>
		/// <param name="cancelToken">A value for cancelling the asynchronous operation.</param>
		/// <remarks>
		/// If a unit is found and retrieving its uuid is successful, the unit is added to the monitored units.
		/// Units that are unresponsive are reported as such until monitoring detects them as present and ready to receive commands.
		/// </remarks>
		public async Task<bool> TryAddUnitAsync(string unitTypeUrn, Uri uri, CancellationToken cancelToken)
		{
			if (this.isSuspended)
			{
				throw new InvalidOperationException("Unit monitoring is suspended - trying to add units manually is not allowed");
			}

			// A non-null reader means playback owns the snapshot collection, so manual changes are
			// refused.
			if (this.recordingReader != null)
			{
				throw new InvalidOperationException("Monitoring playback is enabled - trying to add units manually is not allowed");
			}
			
			var contactChallengeSuccess = false;

			using (var scope = IoCContainer.Instance.BeginLifetimeScope())
			{
				var firstContactClient = scope.Resolve<IUnitFirstContactClient>();
				Log.Debug(Log.GetCallSite("TryAddUnitAsync") + Log.Separator + "[Monitoring]: attempting initial contact with unknown unit at " + uri.Host, "TryAddUnitAsync");
				var unitPresenceEntry = await firstContactClient.ContactUnitAsync(unitTypeUrn, uri, cancelToken).ConfigureAwait(false);
				Log.Debug(Log.GetCallSite("TryAddUnitAsync") + Log.Separator + "[Monitoring]: initial contact with unknown unit at " + uri.Host + " completed", "TryAddUnitAsync");

				// A unit of a different type at the address counts as not found.
				if (unitPresenceEntry.PresentOnNetwork && unitPresenceEntry.UnitTypeUrn == unitTypeUrn)
				{
					if (!string.IsNullOrWhiteSpace(unitPresenceEntry.Uuid))
					{
						contactChallengeSuccess = true;
						Log.Debug(Log.GetCallSite("TryAddUnitAsync") + Log.Separator + "[Monitoring]" + Log.Separator + unitPresenceEntry.Uuid + Log.Separator + "Initial contact with unknown unit at " + uri.Host + " succeeded", "TryAddUnitAsync");
						// Any URN other than transmitter or receiver is kept with NoDevice.
						var deviceType = unitTypeUrn == UnitURN.Extio3Tx ? DeviceType.Transmitter : unitTypeUrn == UnitURN.Extio3Rx ? DeviceType.Receiver : DeviceType.NoDevice;
						await this.AddThisUnitAsync(unitTypeUrn, unitPresenceEntry.Uuid, true, uri, string.Empty, deviceType, string.Empty, cancelToken).ConfigureAwait(false);
					}
					else
					{
						Log.WarnFormat("{0}[Monitoring]: initial contact with unknown unit at {1} succeeded but no UUID was retrieved - unit not added", Log.GetCallSite("TryAddUnitAsync") + Log.Separator, uri.Host);
					}
				}
				else
				{
					Log.Debug(Log.GetCallSite("TryAddUnitAsync") + Log.Separator + "[Monitoring]: initial contact with unknown unit at " + uri.Host + " failed.", "TryAddUnitAsync");
				}
			}
			
			return contactChallengeSuccess;
		}

		/// <summary>
		/// Remove the unit with the given UUID from monitoring.
		/// </summary>
		/// <param name="uuid">The UUID.</param>
		/// <param name="cancelToken">Cancellation token.</param>
		/// <returns>Awaitable task.</returns>
		public async Task RemoveUnitAsync(string uuid, CancellationToken cancelToken)
		{
			if (this.isSuspended)
			{
				throw new InvalidOperationException("Unit monitoring is suspended - unit removal is not allowed");
			}

			if (this.recordingReader != null)
			{
				throw new InvalidOperationException("Monitoring playback is enabled - unit removal is not allowed");
			}
			
			Log.Debug(Log.GetCallSite("RemoveUnitAsync") + Log.Separator + "[Monitoring]" + Log.Separator + uuid + Log.Separator + "Removing unit...", "RemoveUnitAsync");
			// Monitoring is stopped before the snapshot is dropped, so no progress for this uuid
			// arrives for a unit that is already gone.
			await this.contextAndPresenceMonitor.RemoveUnitAsync(uuid).ConfigureAwait(false);
			EditableUnitSnapshot existingSnapshot = null;

			lock(this.snapshotsByUuidSyncLock)
			{
				if (this.snapshotsByUuid.TryGetValue(uuid, out existingSnapshot))
				{
					Log.Debug(Log.GetCallSite("RemoveUnitAsync") + Log.Separator + "[Monitoring]" + Log.Separator + uuid + Log.Separator + "Unit removed from snapshot collection", "RemoveUnitAsync");
					this.snapshotsByUuid.Remove(uuid);
				}
			}

			Log.Debug(Log.GetCallSite("RemoveUnitAsync") + Log.Separator + "[Monitoring]" + Log.Separator + uuid + Log.Separator + "Unit removed.", "RemoveUnitAsync");
			// The removal is recorded and reported only when a snapshot existed, so removing an
			// unknown uuid is silent.
			if (existingSnapshot != null)
			{
				await this.RecordRemovalIfActive(uuid).ConfigureAwait(false);
				await this.ReportProgressAsync(existingSnapshot, UnitSnapshotProgressType.UnitRemoved).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Gets an array of known units from the existing unit snapshots.
		/// </summary>
		/// <returns>Array of known units.</returns>
		/// <remarks>
		/// The intent of this method is to assist reading known units from the snapshot.
		/// Known units are only supported on Windows.
		/// </remarks>
		public KnownUnit[] GetKnownUnitsFromSnapshots()
		{
			// Both Unix and macOS are refused here, though adding known units below only refuses
			// macOS.
			if (Environment.OSVersion.Platform == PlatformID.MacOSX || 
				Environment.OSVersion.Platform == PlatformID.Unix)
			{
				throw new NotSupportedException("Known units are only supported on Windows");
			}

			KnownUnit[] knownUnits = null;

			lock (this.snapshotsByUuidSyncLock)
			{
				knownUnits = new KnownUnit[this.snapshotsByUuid.Count];
				var index = 0;
				foreach (var snapshot in this.snapshotsByUuid.Values)
				{
					lock(snapshot.SyncLock)
					{
						knownUnits[index] = new KnownUnit()
						{
							Urn = snapshot.Urn,
							Uuid = snapshot.Uuid,
							LastKnownUri = snapshot.Uri,
							PhysicalAddress = snapshot.PhysicalAddress,
							DeviceType = snapshot.DeviceType,
							LastKnownFriendlyName = snapshot.LastKnownFriendlyName
						};
					}

					++index;
				}
			}

			return knownUnits;
		}

		/// <summary>
		/// Adds previously known units to the monitoring list, by way of probing
		/// known IP addresses for valid Extio3 units.
		/// </summary>
		/// <param name="knownUnits">List of known units.</param>
		/// <returns>Asynchronous task.</returns>
		/// <remarks>
		/// The intent of this method is to help with monitoring large number of units on the list 
		/// without having to wait for units to be detected again.
		/// </remarks>
		public async Task AddKnownUnitsAsync(IEnumerable<KnownUnit> knownUnits)
		{
			if (Environment.OSVersion.Platform == PlatformID.MacOSX)
			{
				throw new PlatformNotSupportedException("Known units are only supported on Windows and Linux");
			}

			// The whole batch of known units shares one 60 second cancellation limit.
			using (var cancelToken = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
			{
				await this.AddKnownUnitsAsync(knownUnits, cancelToken.Token).ConfigureAwait(false);
			}
		}

		/// <inheritdoc/>
		public void Dispose()
		{
			this.DisposeAsync().Wait();
		}

		/// <inheritdoc/>
		public async Task DisposeAsync()
		{
			// Suspension is skipped during playback because no live monitoring is running then.
			if (this.recordingReader == null)
			{
				await this.SuspendMonitoringAsync(CancellationToken.None).ConfigureAwait(false);
			}

			this.externalSnapshotProgress = null;

			if (this.contextAndPresenceMonitor != null)
			{
				this.contextAndPresenceMonitor.Dispose();
			}

			//
			// Cancel and dispose stuff
			//
			if (this.monitoringCancelSource?.IsCancellationRequested == false)
			{
				this.monitoringCancelSource?.Cancel();
			}
			if (this.playbackCancelSource?.IsCancellationRequested == false)
			{
				this.playbackCancelSource?.Cancel();
			}

			// The queue thread must end before the queue and token source are disposed, or it
			// could dequeue from a disposed queue.
			this.monitoringQueueThread.Join();

			this.monitoringProgressQueue?.CompleteAdding();
			this.monitoringProgressQueue = null;

			this.monitoringCancelSource?.Dispose();
			this.monitoringCancelSource = null;

			this.playbackCancelSource?.Dispose();
			this.playbackCancelSource = null;
		}

		/// <summary>
		/// Suspends unit monitoring.
		/// </summary>
		/// <remarks>
		/// Use this method to save network resources and bandwidth.
		/// Call <see cref="ResumeMonitoringAsync(CancellationToken)"/> to resume unit monitoring.
		/// </remarks>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>Awaitable task.</returns>
		internal async Task SuspendMonitoringAsync(CancellationToken cancelToken)
		{
			if (this.isSuspended == true || this.recordingReader != null)
			{
				return;
			}

			Log.Debug("Suspending monitoring...", "SuspendMonitoringAsync");

			string[] uuids;
			lock (this.snapshotsByUuidSyncLock)
			{
				// Uuids are copied under the lock so monitoring can be stopped without holding it
				// across awaits.
				uuids = new string[this.snapshotsByUuid.Keys.Count];
				this.snapshotsByUuid.Keys.CopyTo(uuids, 0);
			}

			var taskList = new List<Task>();
			foreach (var uuid in uuids)
			{
				taskList.Add(this.contextAndPresenceMonitor.RemoveUnitAsync(uuid));
			}

			await Task.WhenAll(taskList).ConfigureAwait(false);

			lock (this.snapshotsByUuidSyncLock)
			{
				foreach (var snapshot in this.snapshotsByUuid.Values)
				{
					lock (snapshot.SyncLock)
					{
						snapshot.IsPresent = false;
						snapshot.Responsiveness = UnitResponsiveness.Unknown;
					}
				}
			}

			Log.Debug("Monitoring suspended", "SuspendMonitoringAsync");
			// The flag is set only after all monitoring has stopped, so a concurrent call can pass
			// the check above and suspend twice.
			this.isSuspended = true;
		}

		/// <summary>
		/// Resumes unit monitoring.
		/// </summary>
		/// <remarks>
		/// Call <see cref="SuspendMonitoringAsync(CancellationToken)"/> to begin suspended monitoring.
		/// </remarks>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>Awaitable task.</returns>
		internal async Task ResumeMonitoringAsync(CancellationToken cancelToken)
		{
			if (this.isSuspended == false || this.recordingReader != null)
			{
				return;
			}

			Log.Debug("Resuming monitoring...", "ResumeMonitoringAsync");
			List<EditableUnitSnapshot> snapshots;
			lock (this.snapshotsByUuidSyncLock)
			{
				// A copy is taken, so the enumeration below runs outside the lock.
				snapshots = this.snapshotsByUuid.Values.ToList();
			}

			var taskList = new List<Task>();
			foreach (var snapshot in snapshots)
			{
				taskList.Add(this.contextAndPresenceMonitor.AddUnitAsync(snapshot.Uuid, snapshot.Uri, snapshot.Urn));
			}

			await Task.WhenAll(taskList).ConfigureAwait(false);

			Log.Debug("Monitoring resumed", "ResumeMonitoringAsync");

			this.isSuspended = false;
		}

		/// <summary>
		/// Initiates an asynchronous request to each present unit to retrieve its user role.
		/// </summary>
		internal void UpdateUserRoleForAllUnits()
		{
			_ = Task.Run(async () =>
			{
				var maximumUnitsAtOnce = Environment.ProcessorCount;

				List<EditableUnitSnapshot> knownSnapshots;
				lock (this.snapshotsByUuidSyncLock)
				{
					knownSnapshots = new List<EditableUnitSnapshot>(this.snapshotsByUuid.Values);
				}

				List<UnitSnapshot> unitToContact = new List<UnitSnapshot>();
				foreach (var snapshot in knownSnapshots)
				{
					var unitPresent = false;
					string uuid = string.Empty;
					string urn = string.Empty;
					Uri uri = null;

					lock (snapshot.SyncLock)
					{
						if (snapshot.IsPresent == true)
						{
							unitPresent = true;
							urn = snapshot.Urn;
							uuid = snapshot.Uuid;
							uri = snapshot.Uri;
						}
						else
						{
							// Absent units lose their privileges here rather than being contacted.
							snapshot.UserPrivileges = null;
						}
					}

					if (unitPresent == true)
					{
						unitToContact.Add(snapshot.AsUnitSnapshot());
					}
				}

				var taskList = new List<Task>();
				// At most ProcessorCount role requests are started at first; each completion below
				// starts the next, so no more than that run at once.
				for (var index = 0; index < maximumUnitsAtOnce; ++index)
				{
					if (unitToContact.Count == 0)
					{
						break;
					}

					// Units are taken from the front so the order of the snapshot copy is kept.
					var arguments = unitToContact[0];
					unitToContact.RemoveAt(0);
					var urn = arguments.Urn;
					var uuid = arguments.Uuid;
					var uri = arguments.Uri;
					taskList.Add(this.UpdateUserRoleAsync(urn, uuid, uri, 1, TimeSpan.FromMilliseconds(250)));
				}

				while (taskList.Count > 0)
				{
					var finishedTask = await Task.WhenAny(taskList).ConfigureAwait(false);
					taskList.Remove(finishedTask);

					if (unitToContact.Count > 0)
					{
						var requestedUnit = unitToContact[0];
						unitToContact.RemoveAt(0);

						var urn = requestedUnit.Urn;
						var uuid = requestedUnit.Uuid;
						var uri = requestedUnit.Uri;
						taskList.Add(this.UpdateUserRoleAsync(urn, uuid, uri, 1, TimeSpan.FromMilliseconds(250)));
					}
				}
			});
		}

		/// <summary>
		/// Notifies that settings were applied to a unit and reports the updated unit state.
		/// </summary>
		/// <param name="uuid">The unit UUID.</param>
		/// <param name="uri">The unit network access URI.</param>
		/// <param name="context">The unit context.</param>
		/// <returns>The updated snapshot, or null if the unit is unknown.</returns>
		internal async Task<EditableUnitSnapshot> NotifySettingsAppliedAsync(string uuid, Uri uri, object context)
		{
			// Settings just applied imply the unit answered, so it is reported responsive; a null
			// presence leaves presence unchanged.
			MonitoringProgressInfo progressInfo = new MonitoringProgressInfo(uuid, null, uri, UnitResponsiveness.Responsive, context);
			return await this.UpdateAndReportProgressAsync(progressInfo, UnitSnapshotProgressType.UnitSettingsApplied).ConfigureAwait(false);
		}

		/// <summary>
		/// Updates unit information and reports the change.
		/// </summary>
		/// <param name="uuid">The unit UUID.</param>
		/// <param name="uri">The unit network access URI.</param>
		/// <param name="context">The unit context.</param>
		/// <returns>The updated snapshot, or null if the unit is unknown.</returns>
		internal async Task<EditableUnitSnapshot> NotifyUnitChangedAsync(string uuid, Uri uri, object context)
		{
			MonitoringProgressInfo progressInfo = new MonitoringProgressInfo(uuid, null, uri, UnitResponsiveness.Responsive, context);
			return await this.UpdateAndReportProgressAsync(progressInfo, UnitSnapshotProgressType.UnitChanged).ConfigureAwait(false);
		}

		/// <summary>
		/// Validates a physical address for use in unit comparison.
		/// </summary>
		/// <param name="physicalAddress">The physical address.</param>
		/// <returns>True if physical address is valid, false otherwise.</returns>
		private static bool IsValidPhysicalAddress(string physicalAddress)
		{
			// A valid address is non-empty, parses as hexadecimal and is non-zero, so "00A0" is
			// valid and "0000" is not.
			if (string.IsNullOrWhiteSpace(physicalAddress))
			{
				return false;
			}

			ulong address = 0;
			if (!ulong.TryParse(physicalAddress, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out address))
			{
				return false;
			}

			return address != 0;
		}

		private bool IsUuidExcluded(string uuid)
		{
			if (string.IsNullOrWhiteSpace(uuid))
			{
				throw new ArgumentException("uuid is null or empty", "uuid");
			}

			lock (this.uuidSyncLock)
			{
				return this.uuids.Contains(uuid);
			}
		}

		private bool IsAddressExcluded(string address)
		{
			if (string.IsNullOrWhiteSpace(address))
			{
				throw new ArgumentException("address is null or empty", "address");
			}

			lock (this.addressesSyncLock)
			{
				if (this.addresses.Contains(address))
				{
					return true;
				}
			}

			lock (this.rangesSyncLock)
			{
				foreach (var range in this.ranges)
				{
					IPV4Address parsedAddress;
					// An address that isn't IPv4 text never matches a range but can still match
					// the address list above.
					if (IPV4Address.TryParse(address, out parsedAddress) && range.Contains(parsedAddress))
					{
						return true;
					}
				}
			}

			return false;
		}

		private bool IsExcluded(string uuid, string address)
		{
			return this.IsUuidExcluded(uuid) || this.IsAddressExcluded(address);
		}

		/// <summary>
		/// Moves every monitored unit matching an exclusion into the excluded collection and stops monitoring it.
		/// </summary>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>Awaitable task.</returns>
		private async Task ExcludeUnitsAsync(CancellationToken cancelToken)
		{
			var matchingSnapshots = new List<EditableUnitSnapshot>();
			var newlyExcludedSnapshots = new List<EditableUnitSnapshot>();

			lock (this.snapshotsByUuidSyncLock)
			{
				foreach (var snapshot in this.snapshotsByUuid.Values)
				{
					// Each exclusion check takes its own lock while the snapshot lock is held, so
					// exclusion locks must never be held while waiting for the snapshot lock.
					if (this.IsExcluded(snapshot.Uuid, snapshot.Uri.Host))
					{
						matchingSnapshots.Add(snapshot);
					}
				}
			}

			foreach (var snapshot in matchingSnapshots)
			{
				lock (this.excludedSnapshotsByUuidSyncLock)
				{
					EditableUnitSnapshot existingSnapshot;
					// A unit already parked only gets its address refreshed and is not removed a
					// second time.
					if (this.excludedSnapshotsByUuid.TryGetValue(snapshot.Uuid, out existingSnapshot))
					{
						existingSnapshot.Uri = snapshot.Uri;
						continue;
					}

					this.excludedSnapshotsByUuid.Add(snapshot.Uuid, snapshot);
					newlyExcludedSnapshots.Add(snapshot);
				}
			}

			var taskList = new List<Task>();
			foreach (var snapshot in newlyExcludedSnapshots)
			{
				// RemoveUnitAsync throws while suspended or during playback, so exclusion fails in
				// those states.
				taskList.Add(this.RemoveUnitAsync(snapshot.Uuid, cancelToken));
			}

			await Task.WhenAll(taskList).ConfigureAwait(false);
		}

		/// <summary>
		/// Resumes monitoring of every excluded unit that no longer matches an exclusion.
		/// </summary>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>Awaitable task.</returns>
		private async Task RestoreUnitsAsync(CancellationToken cancelToken)
		{
			var restoredSnapshots = new List<EditableUnitSnapshot>();

			lock (this.excludedSnapshotsByUuidSyncLock)
			{
				foreach (var pair in this.excludedSnapshotsByUuid)
				{
					// A unit is restored only when no uuid, address or range exclusion still
					// matches it, so removing one of two matching rules keeps it parked.
					if (!this.IsExcluded(pair.Value.Uuid, pair.Value.Uri.Host))
					{
						restoredSnapshots.Add(pair.Value);
					}
				}

				// Entries are removed after the scan because a dictionary can't be changed while
				// it is enumerated.
				foreach (var snapshot in restoredSnapshots)
				{
					this.excludedSnapshotsByUuid.Remove(snapshot.Uuid);
				}
			}

			var taskList = new List<Task>();
			foreach (var snapshot in restoredSnapshots)
			{
				// Restored units are re-added as not present and are reported present only once
				// monitoring sees them.
				taskList.Add(this.AddThisUnitAsync(snapshot.Urn, snapshot.Uuid, false, snapshot.Uri, snapshot.PhysicalAddress, snapshot.DeviceType, snapshot.LastKnownFriendlyName, cancelToken));
			}

			await Task.WhenAll(taskList).ConfigureAwait(false);
		}

		/// <summary>
		/// Begin asynchronous monitoring of a list of (known) units.
		/// </summary>
		/// <param name="knownUnits">An IEnumerable of know units to monitor.</param>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>Awaitable task.</returns>
		/// <remarks>
		/// This method adds known units from a previous network scan so that it may immediately resume asynchronous monitoring of those units
		/// instead of having to search for them all over again, which can take a long time when there are many units.
		/// </remarks>
		private async Task AddKnownUnitsAsync(
			IEnumerable<KnownUnit> knownUnits,
			CancellationToken cancelToken)
		{
			if (this.isSuspended)
			{
				throw new InvalidOperationException("Unit monitoring is suspended - adding units from known list is not allowed");
			}

			if (this.recordingReader != null)
			{
				throw new InvalidOperationException("Monitoring playback is enabled - adding units from known list is not allowed");
			}

			var taskList = new List<Task>();
			Log.Debug("[Monitoring]: begin adding known units", "AddKnownUnitsAsync");

			foreach (var known in knownUnits)
			{
				// Known units of any other URN are skipped.
				if (known.Urn == UnitURN.Extio3Tx || known.Urn == UnitURN.Extio3Rx)
				{
					taskList.Add(this.AddThisUnitAsync(known.Urn, known.Uuid, false, known.LastKnownUri, known.PhysicalAddress, known.DeviceType, known.LastKnownFriendlyName, cancelToken));
				}
			}
			
			await Task.WhenAll(taskList).ConfigureAwait(false);
			Log.Debug("[Monitoring]" + Log.Separator + "adding known units completed", "AddKnownUnitsAsync");
		}

		/// <summary>
		/// Adds a given Extio3 unit to the collection of monitored devices.
		/// </summary>
		/// <param name="urn">The Extio3 unit URN.</param>
		/// <param name="uuid">The unit's UUID.</param>
		/// <param name="isPresent">True if the device is present on the network, false otherwise.</param>
		/// <param name="lastKnownOrPresentUri">The network access URI or the last known network access URI.</param>
		/// <param name="physicalAddress">The device physical address.</param>
		/// <param name="deviceType">The device type (Transmitter or Receiver).</param>
		/// <param name="lastKnowFriendlyName">The device's name.</param>
		/// <param name="cancelToken">The cancel token.</param>
		/// <returns>Awaitable task.</returns>
		private async Task<bool> AddThisUnitAsync(
			string urn, 
			string uuid,
			bool isPresent,
			Uri lastKnownOrPresentUri,
			string physicalAddress,
			DeviceType deviceType,
			string lastKnowFriendlyName,
			CancellationToken cancelToken)
		{
			// Snapshots and the monitor always store the https form of the address, while
			// exclusion checks use the host only.
			var webServiceUri = lastKnownOrPresentUri.WithScheme("https");

			// An excluded unit is parked in the excluded collection so it can be restored with its
			// details when the exclusion is lifted.
			if (this.IsExcluded(uuid, lastKnownOrPresentUri.Host))
			{
				lock (this.excludedSnapshotsByUuidSyncLock)
				{
					if (this.excludedSnapshotsByUuid.TryGetValue(uuid, out var existingSnapshot))
					{
						// Only the address of an already parked unit is updated; it is stored as
						// given, not in the https form used above.
						existingSnapshot.Uri = lastKnownOrPresentUri;
					}
					else
					{
						var newSnapshot = new EditableUnitSnapshot(urn, uuid, isPresent, webServiceUri, UnitResponsiveness.Unknown, null, deviceType, null, null, physicalAddress, lastKnowFriendlyName);
						this.excludedSnapshotsByUuid.Add(uuid, newSnapshot);
					}
				}

				return false;
			}

			var unitAddedOrUpdated = false;
			var oldUriIsValid = false;
			Uri oldUri = null;
			EditableUnitSnapshot addedSnapshot = null;
			lock (this.snapshotsByUuidSyncLock)
			{
				if (this.snapshotsByUuid.TryGetValue(uuid, out var existingSnapshot))
				{
					lock (existingSnapshot.SyncLock)
					{
						// An existing snapshot is only repointed when it is absent and its address
						// changed; a present unit or the same address leaves unitAddedOrUpdated
						// false, yet monitoring is still re-added below.
						if (existingSnapshot.IsPresent == false && existingSnapshot.Uri != webServiceUri)
						{
							//
							// Stop existing monitoring
							//
							oldUriIsValid = true;
							oldUri = existingSnapshot.Uri;
							existingSnapshot.IsPresent = isPresent;
							existingSnapshot.Responsiveness = UnitResponsiveness.Unknown;
							existingSnapshot.Uri = webServiceUri;
							unitAddedOrUpdated = true;
						}
					}
				}
				else
				{
					//
					// Add to unit snapshots using current Uri
					//
					var newSnapshot = new EditableUnitSnapshot(urn, uuid, isPresent, webServiceUri, UnitResponsiveness.Unknown, null, deviceType, null, null, physicalAddress, lastKnowFriendlyName);
					this.snapshotsByUuid.Add(uuid, newSnapshot);
					addedSnapshot = newSnapshot;
					unitAddedOrUpdated = true;
				}
			}

			if (oldUriIsValid)
			{
				Log.Debug(Log.GetCallSite("AddThisUnitAsync") + Log.Separator + "[Monitoring]" + Log.Separator + uuid + Log.Separator + "Stopping previous monitoring at " + oldUri, "AddThisUnitAsync");
				// Monitoring at the old address is stopped before starting at the new one so the
				// monitor never holds two entries for one uuid.
				await this.contextAndPresenceMonitor.RemoveUnitAsync(uuid).ConfigureAwait(false);
				Log.Debug(Log.GetCallSite("AddThisUnitAsync") + Log.Separator + "[Monitoring]" + Log.Separator + uuid + Log.Separator + "Existing monitoring at " + oldUri + ", was stopped", "AddThisUnitAsync");
			}

			Log.Debug(Log.GetCallSite("AddThisUnitAsync") + Log.Separator + "[Monitoring]" + Log.Separator + uuid + Log.Separator + "Begin monitoring unit at " + webServiceUri, "AddThisUnitAsync");
			await this.contextAndPresenceMonitor.AddUnitAsync(uuid, webServiceUri, urn).ConfigureAwait(false);
			Log.Debug(Log.GetCallSite("AddThisUnitAsync") + Log.Separator + "[Monitoring]" + Log.Separator + uuid + Log.Separator + "Monitoring unit in progress", "AddThisUnitAsync");

			// Recording and the UnitAdded report happen only for a newly created snapshot, not for
			// a repointed one.
			if (addedSnapshot != null)
			{
				await this.RecordDiscoveryIfActive(urn, uuid, isPresent, webServiceUri).ConfigureAwait(false);
				await this.ReportProgressAsync(addedSnapshot, UnitSnapshotProgressType.UnitAdded).ConfigureAwait(false);
			}

			return unitAddedOrUpdated;
		}

		/// <summary>
		/// Async void: any exception from AddThisUnitAsync is raised on the progress handler's
		/// context instead of being returned.
		/// </summary>
		private async void DiscoveryProgressChangedHandler(object sender, UnitDiscoveryEntry e)
		{
			// During playback live discoveries are ignored so they don't mix with the recorded
			// stream.
			if (this.recordingReader != null)
			{
				return;
			}

			// With the limit at zero this counter is never touched; a positive limit drops every
			// discovery past that many, repeats included.
			if (ArtificialUnitCountLimit > 0)
			{
				if (++this.detectedUnitCount > ArtificialUnitCountLimit)
				{
					return;
				}
			}

			Log.Debug(Log.GetCallSite("DiscoveryProgressChangedHandler") + Log.Separator + "[Monitoring]" + Log.Separator + e.Uuid + Log.Separator + "Unit detected at " + e.Uri.Host, "DiscoveryProgressChangedHandler");
			var deviceType = e.UnitTypeUrn == UnitURN.Extio3Tx ? DeviceType.Transmitter : e.UnitTypeUrn == UnitURN.Extio3Rx ? DeviceType.Receiver : DeviceType.NoDevice;
			await this.AddThisUnitAsync(e.UnitTypeUrn, e.Uuid, true, e.Uri, string.Empty, deviceType, string.Empty, CancellationToken.None).ConfigureAwait(false);
		}

		private async Task<EditableUnitSnapshot> UpdateAndReportProgressAsync(MonitoringProgressInfo monitoringProgressInfo, UnitSnapshotProgressType progressType)
		{
			EditableUnitSnapshot snapshot = null;
			lock (this.snapshotsByUuidSyncLock)
			{
				this.snapshotsByUuid.TryGetValue(monitoringProgressInfo.Uuid, out snapshot);
			}

			if (snapshot != null)
			{
				lock (snapshot.SyncLock)
				{
					if (monitoringProgressInfo.IsPresentOnNetwork != null)
					{
						// Losing presence clears responsiveness and user privileges so stale role
						// data is not reported for an absent unit.
						if(snapshot.IsPresent == true && monitoringProgressInfo.IsPresentOnNetwork == false)
						{
							snapshot.Responsiveness = UnitResponsiveness.Unknown;
							snapshot.UserPrivileges = null;
						}

						snapshot.IsPresent = monitoringProgressInfo.IsPresentOnNetwork.Value;
					}

					var presenceChanged = false;
					// Responsiveness from an absent unit is ignored, so an absent snapshot keeps
					// Unknown.
					if (monitoringProgressInfo.Responsiveness != null && snapshot.IsPresent == true)
					{
						// Only a move from SlowToRespond or Unknown to Responsive counts as a
						// change, and it is checked before the responsiveness is overwritten
						// below.
						if ((snapshot.Responsiveness == UnitResponsiveness.SlowToRespond || snapshot.Responsiveness == UnitResponsiveness.Unknown) && monitoringProgressInfo.Responsiveness.Value == UnitResponsiveness.Responsive)
						{
							presenceChanged = true;
						}

						snapshot.Responsiveness = monitoringProgressInfo.Responsiveness.Value;
					}

					snapshot.Uri = monitoringProgressInfo.Uri;
					if (monitoringProgressInfo.Context != null)
					{
						if (snapshot.Context != null)
						{
							//
							// Contexts are compared by looking at the general marks
							// rather than by doing a deep comparison.
							//
							var context = monitoringProgressInfo.Context as Context;
							var existingContext = snapshot.Context;
							if (context != null && existingContext != null && existingContext.General != null)
							{
								var genMark = context.General;
								var exGenMark = existingContext.General;

								//
								// If the boot mark has changed, no cached state can be reused.
								//
								var bootIdChanged = genMark.BootMark != exGenMark.BootMark;
								var commonInfoUpdated = genMark.CommonInfoMark > exGenMark.CommonInfoMark;
								var infoUpdated = genMark.InfoMark > exGenMark.InfoMark;
								var commonSettingsUpdated = genMark.CommonSettingsMark > exGenMark.CommonSettingsMark;
								var settingsUpdated = genMark.SettingsMark > exGenMark.SettingsMark;
								var statsUpdated = genMark.StatisticsMark > exGenMark.StatisticsMark;
								var userAccountsUpdated = genMark.UserAccountMark > exGenMark.UserAccountMark;

								// General is replaced only after all marks are compared against
								// the old value; moving this earlier would make every comparison
								// false.
								existingContext.General = genMark;
								if (bootIdChanged || commonInfoUpdated)
								{
									if (context.CommonInformation != null)
									{
										existingContext.CommonInformation = context.CommonInformation;
										var physicalAddressFromSnapshot = context.CommonInformation.EthernetInterfaces?.FirstOrDefault(ei => ei.InUse)?.PhysicalAddress;
										// A physical address already valid on the snapshot wins;
										// the context value is used only to fill a missing,
										// unparsable or zero one.
										if (!IsValidPhysicalAddress(snapshot.PhysicalAddress) && IsValidPhysicalAddress(physicalAddressFromSnapshot))
										{
											snapshot.PhysicalAddress = physicalAddressFromSnapshot;
										}
									}
								}

								if (bootIdChanged || infoUpdated)
								{
									existingContext.RxInformation = context.RxInformation;
									existingContext.TxInformation = context.TxInformation;
								}

								if (bootIdChanged || commonSettingsUpdated)
								{
									if (context.CommonSettings != null)
									{
										existingContext.CommonSettings = context.CommonSettings;

										if (context.CommonSettings.FriendlyName != snapshot.LastKnownFriendlyName)
										{
											snapshot.LastKnownFriendlyName = context.CommonSettings.FriendlyName;
										}
									}
								}

								if (bootIdChanged || settingsUpdated)
								{
									existingContext.RxSettings = context.RxSettings;
									existingContext.TxSettings = context.TxSettings;
								}

								if (bootIdChanged || statsUpdated)
								{
									if (context.Statistics != null)
									{
										existingContext.Statistics = context.Statistics;
									}
								}

								// A reboot or a return to responsiveness forces a user-table
								// report even if the privileges object compares equal.
								if (bootIdChanged || userAccountsUpdated || presenceChanged)
								{
									// The task is not awaited because this runs under the snapshot
									// lock; its exceptions are rethrown inside the task and not
									// observed here.
									this.UpdateUserRoleAsync(snapshot.Urn, monitoringProgressInfo.Uuid, monitoringProgressInfo.Uri, 5, TimeSpan.FromMilliseconds(250), bootIdChanged || presenceChanged);
								}

								if (bootIdChanged == true)
								{
									this.UpdateDefaultSettings(snapshot.Urn, monitoringProgressInfo.Uuid, monitoringProgressInfo.Uri);
								}
							}
						}
						else
						{
							// First context seen for this unit: it is stored whole and the role
							// and default settings are fetched once.
							snapshot.Context = monitoringProgressInfo.Context as Context;
							this.UpdateUserRoleAsync(snapshot.Urn, monitoringProgressInfo.Uuid, monitoringProgressInfo.Uri, 5, TimeSpan.FromMilliseconds(250), false);
							this.UpdateDefaultSettings(snapshot.Urn, monitoringProgressInfo.Uuid, monitoringProgressInfo.Uri);

							var context = monitoringProgressInfo.Context as Context;
							if (context != null)
							{
								snapshot.LastKnownFriendlyName = context.CommonSettings?.FriendlyName;

								if (context.CommonInformation != null)
								{
									var physicalAddressFromSnapshot = context.CommonInformation.EthernetInterfaces?.FirstOrDefault(ei => ei.InUse)?.PhysicalAddress;
									if (!IsValidPhysicalAddress(snapshot.PhysicalAddress) && IsValidPhysicalAddress(physicalAddressFromSnapshot))
									{
										snapshot.PhysicalAddress = physicalAddressFromSnapshot;
									}

									// A device type already set from discovery or a known list is
									// kept; only NoDevice is filled from the context.
									if (snapshot.DeviceType == DeviceType.NoDevice)
									{
										snapshot.DeviceType = context.CommonInformation.DeviceType;
									}
								}
							}
						}
					}
				}

				await this.ReportProgressAsync(snapshot, progressType).ConfigureAwait(false);
			}
			else
			{
				Log.DebugFormat("{0}{1}[Monitoring]{1}{2}{1}Retrieving progress info from queue while unit is not present in the snapshot container", Log.GetCallSite("UpdateAndReportProgressAsync"), Log.Separator, monitoringProgressInfo.Uuid);
			}

			return snapshot;
		}

		private async Task UpdateUserRoleAsync(string urn, string uuid, Uri uri, uint retryCount, TimeSpan retryDelay, bool forceReport = false)
		{
			try
			{
				UserPrivileges privileges = null;
				if (urn == UnitURN.Extio3Tx)
				{
					var controller = IoCContainer.Instance.Resolve<SV2Controller>();
					var retry = false;
					var retryIndex = 0U;
					do
					{
						privileges = await controller.GetUserPrivilegesAsync(uuid, uri, CancellationToken.None).ConfigureAwait(false);
						var privilegesV2 = privileges as SV2UserPrivileges;
						// Retries stop after retryCount calls, so a count of 1 means a single call
						// and 5 means up to four 250 ms waits, only while the result is non-admin.
						retry = ++retryIndex < retryCount && privilegesV2 != null && !privilegesV2.IsAdmin && !privilegesV2.IsDefaultAdmin;
						
						//
						// A non-admin result is retried to confirm the user role.
						//
						if (retry)
						{
							await Task.Delay(retryDelay).ConfigureAwait(false);
						}
					}
					while (retry);
				}
				else
				{
					Log.Error("Unknown URN: " + urn, "UpdateUserRoleAsync");
				}

				if (privileges != null)
				{
					EditableUnitSnapshot snapshot = null;
					lock (this.snapshotsByUuidSyncLock)
					{
						this.snapshotsByUuid.TryGetValue(uuid, out snapshot);
					}

					if (snapshot != null)
					{
						var doReport = false;
						lock (snapshot.SyncLock)
						{
							// Reference comparison: a fresh privileges object from each call
							// counts as a change unless the type overrides equality.
							if (snapshot.UserPrivileges != privileges)
							{
								snapshot.UserPrivileges = privileges;
								doReport = true;
							}
						}

						if (doReport || forceReport)
						{
							await this.ReportProgressAsync(snapshot, UnitSnapshotProgressType.UnitUserTableChanged).ConfigureAwait(false);
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Warn("User role update failed", e, "UpdateUserRoleAsync");
				// The exception is rethrown after logging, so callers that discard the task never
				// see it.
				throw;
			}
		}

		private void UpdateDefaultSettings(string urn, string uuid, Uri uri)
		{
			_ = Task.Run(async () =>
			{
				object settings = null;
				if (urn == UnitURN.Extio3Tx || urn == UnitURN.Extio3Rx)
				{
					var controller = IoCContainer.Instance.Resolve<SV2Controller>();
                    // The settings stay null, so the code below never reports default settings.
                    settings = null;
				}
				else
				{
					Log.Error("Unknown URN: " + urn, "UpdateDefaultSettings");
				}

				if (settings != null)
				{
					EditableUnitSnapshot snapshot = null;
					lock (this.snapshotsByUuidSyncLock)
					{
						this.snapshotsByUuid.TryGetValue(uuid, out snapshot);
					}

					if (snapshot != null)
					{
						var doReport = false;
						lock (snapshot.SyncLock)
						{
							if (snapshot.DefaultSettings != settings)
							{
								snapshot.DefaultSettings = settings;
								doReport = true;
							}
						}

						if (doReport)
						{
							await this.ReportProgressAsync(snapshot, UnitSnapshotProgressType.UnitChanged).ConfigureAwait(false);
						}
					}
				}
			});
		}

		private Thread StartMonitorUnitsThread(CancellationToken cancelToken)
		{
			var result = new Thread(delegate ()
			{
				AsyncContext.Run(async () =>
				{
					try
					{
						while (true)
						{
							// Awaits on this thread run inside its own AsyncContext, so progress
							// items are recorded and applied one at a time in queue order.
							var monitoringProgressInfo = await this.monitoringProgressQueue.DequeueAsync(cancelToken);
							// Each item is recorded before it is applied so playback can feed it
							// through the same update path.
							await this.RecordProgressIfActive(monitoringProgressInfo);
							await this.UpdateAndReportProgressAsync(monitoringProgressInfo, UnitSnapshotProgressType.UnitChanged);
						}
					}
					catch (Exception e)
					{
						// Cancellation from disposal ends the loop quietly; any other error is
						// logged and also stops monitoring updates.
						if (!(e is OperationCanceledException || e is TaskCanceledException))
						{
							Log.Error(e, "StartMonitorUnitsThread");
						}
					}
				});
			});

			result.Name = "MonitorUnitThrd";
			// Background thread, so it does not keep the process alive if disposal never runs.
			result.IsBackground = true;
			result.Start();

			return result;
		}

		/// <summary>
		/// Reports new unit progress information.
		/// </summary>
		/// <param name="snapshot">The snapshot.</param>
		/// <param name="progressType">The progress type.</param>
		/// <returns>Awaitable task.</returns>
		private async Task ReportProgressAsync(EditableUnitSnapshot snapshot, UnitSnapshotProgressType progressType)
		{
			// Read once into a local so an unregister between the check and Report can't cause a
			// null call.
			var progress = this.externalSnapshotProgress;
			if (progress != null)
			{
				progress.Report(new UnitProgressSnapshot(snapshot.AsUnitSnapshot(), progressType));
			}

			await Task.Delay(0); // To avoid warning about lack of await.
		}

		/// <inheritdoc/>
		public async Task StartRecordingAsync(TextWriter writer)
		{
			if (this.recordingReader != null)
			{
				throw new InvalidOperationException("Can't begin monitoring recording while playback is in progress");
			}

			using (await this.recordingAsyncLock.LockAsync().ConfigureAwait(false))
			{
				// A second start only logs and replaces the writer; it does not throw.
				if (this.recordingWriter != null)
				{
					var errMsg = "Recording writer already specified";
					Log.Error(errMsg, "StartRecordingAsync");
				}

				this.recordingWriter = writer;
			}
		}

		/// <inheritdoc/>
		public async Task StopRecordingAsync()
		{
			if (this.recordingReader != null)
			{
				throw new InvalidOperationException("Can't stop monitoring recording while playback is in progress");
			}

			using (await this.recordingAsyncLock.LockAsync().ConfigureAwait(false))
			{
				if (this.recordingWriter == null)
				{
					var errMsg = "Recording writer already set to null";
					Log.Error(errMsg, "StopRecordingAsync");
				}

				this.recordingWriter = null;
			}
		}

		internal void StartPlayback(TextReader reader, bool reproducePlaybackTiming)
		{
			if (this.recordingWriter != null)
			{
				throw new InvalidOperationException("Can't start playback while recording is in progress");
			}

			// Only the first reader is kept; a second start while playback runs is ignored.
			if (Interlocked.CompareExchange(ref this.recordingReader, reader, null) != null)
			{
				return;
			}

			this.isPlaybackTimingReproduced = reproducePlaybackTiming;
			this.playbackCancelSource = new CancellationTokenSource();
			// Playback is not awaited; it runs until the stream ends or StopPlayback cancels it.
			var unused = this.PlaybackRecordedMonitoringAsync(reader, this.playbackCancelSource.Token);
		}

		internal void StopPlayback()
		{
			if (this.recordingWriter != null)
			{
				throw new InvalidOperationException("Can't stop playback while recording is in progress");
			}

			// Clearing the reader lets manual changes, suspension and recording go on again.
			if (this.playbackCancelSource != null)
			{
				this.playbackCancelSource.Cancel();
				this.playbackCancelSource.Dispose();
				this.playbackCancelSource = null;
			}
			this.recordingReader = null;
		}

		private async Task RecordDiscoveryIfActive(string urn, string uuid, bool isPresent, Uri uri)
		{
			// The async lock keeps records from concurrent discovery, removal and progress writers
			// whole, one JSON object per line.
			using (await this.recordingAsyncLock.LockAsync().ConfigureAwait(false))
			{
				if (this.recordingWriter != null)
				{
					var record = MonitoringProgressRecording.CreateDiscoveryRecord(DateTime.Now, urn, uuid, isPresent, uri);
					// One JSON object per line is what playback's ReadLine-and-deserialize loop
					// expects.
					JsonSerializer.SerializeToWriter(record, this.recordingWriter);
					this.recordingWriter.WriteLine();
				}
			}
		}

		private async Task RecordRemovalIfActive(string uuid)
		{
			using (await this.recordingAsyncLock.LockAsync().ConfigureAwait(false))
			{
				if (this.recordingWriter != null)
				{
					var record = MonitoringProgressRecording.CreateRemovalRecord(DateTime.Now, uuid);
					JsonSerializer.SerializeToWriter(record, this.recordingWriter);
					this.recordingWriter.WriteLine();
				}
			}
		}

		private async Task RecordProgressIfActive(MonitoringProgressInfo monitoringProgressInfo)
		{
			using (await this.recordingAsyncLock.LockAsync().ConfigureAwait(false))
			{
				if (this.recordingWriter != null)
				{
					var record = MonitoringProgressRecording.CreateRecordFromProgress(DateTime.Now, monitoringProgressInfo);
					JsonSerializer.SerializeToWriter(record, this.recordingWriter);
					this.recordingWriter.WriteLine();
				}
			}
		}

		private async Task PlaybackRecordedMonitoringAsync(TextReader reader, CancellationToken cancelToken)
		{
			string line = null;
			// Starting at DateTime.MaxValue makes the first delay negative, so the first record
			// plays back immediately and later records keep their recorded spacing.
			var previousTime = DateTime.MaxValue;
			do
			{
				var readLineTask = reader.ReadLineAsync();
				// Racing the read against the cancel token lets StopPlayback end the loop even
				// while a read is pending; the pending read is abandoned, not cancelled.
				var finishedTask = await Task.WhenAny(readLineTask, cancelToken.AsTask()).ConfigureAwait(false);
				if (finishedTask == readLineTask)
				{
					line = await readLineTask.ConfigureAwait(false);
					// A null line at end of stream deserializes to no recording, so the loop ends
					// because line is null rather than on a parse failure.
					if (JsonSerializer.DeserializeFromString(line, typeof(MonitoringProgressRecording)) is MonitoringProgressRecording recording)
					{
						if (this.isPlaybackTimingReproduced == true)
						{
							var delayTime = recording.RecordingTime - previousTime;
							previousTime = recording.RecordingTime;

							// Out-of-order or equal timestamps give zero or negative gaps and are
							// replayed without waiting.
							if (delayTime.Ticks > 0)
							{
								await Task.Delay(delayTime).ConfigureAwait(false);
							}
						}

						// The record is converted before the switch because every branch,
						// including removal, needs its uuid and uri.
						var progressInfo = (MonitoringProgressInfo)recording;
						switch (recording.RecordingType)
						{
							case MonitoringProgressRecording.RecordType.Discovery:
								var newSnapshot = (EditableUnitSnapshot)null;
								lock (this.snapshotsByUuidSyncLock)
								{
									if (this.snapshotsByUuid.ContainsKey(progressInfo.Uuid) == false)
									{
										// Played-back units start present with unknown
										// responsiveness and no device type; later progress
										// records fill in the rest through
										// UpdateAndReportProgressAsync.
										newSnapshot = new EditableUnitSnapshot(recording.Urn, progressInfo.Uuid, true, progressInfo.Uri, UnitResponsiveness.Unknown, null, DeviceType.NoDevice, null, null, string.Empty, string.Empty);
										Log.Debug(Log.GetCallSite("PlaybackRecordedMonitoringAsync") + Log.Separator + "[Monitoring]" + Log.Separator + recording.Uuid + Log.Separator + "Adding unit to snapshot collection", "PlaybackRecordedMonitoringAsync");
										this.snapshotsByUuid.Add(progressInfo.Uuid, newSnapshot);
									}
								}

								if (newSnapshot != null)
								{
									await this.ReportProgressAsync(newSnapshot, UnitSnapshotProgressType.UnitAdded).ConfigureAwait(false);
								}

								break;

							case MonitoringProgressRecording.RecordType.Removal:
								var existingSnapshot = (EditableUnitSnapshot)null;
								lock (this.snapshotsByUuidSyncLock)
								{
									if (this.snapshotsByUuid.TryGetValue(recording.Uuid, out existingSnapshot))
									{
										Log.Debug(Log.GetCallSite("PlaybackRecordedMonitoringAsync") + Log.Separator + "[Monitoring]" + Log.Separator + recording.Uuid + Log.Separator + "Unit removed from snapshot collection", "PlaybackRecordedMonitoringAsync");
										this.snapshotsByUuid.Remove(recording.Uuid);
									}
								}

								if (existingSnapshot != null)
								{
									await this.ReportProgressAsync(existingSnapshot, UnitSnapshotProgressType.UnitRemoved).ConfigureAwait(false);
								}

								break;

							default:
								await this.UpdateAndReportProgressAsync(progressInfo, UnitSnapshotProgressType.UnitChanged).ConfigureAwait(false);
								break;
						}
					}
				}
				else
				{
					// Cancellation ends playback by forcing the loop condition false.
					line = null;
				}
			}
			while (line != null);

			// Ends this playback unless a newer one has already taken its place.
			Interlocked.CompareExchange(ref this.recordingReader, null, reader);
		}
	}
}
