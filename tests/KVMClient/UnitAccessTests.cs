/*
 * Drives UnitAccess monitoring against UnitStandIn, which serves units on 127.0.0.x, and checks
 * the snapshots the monitor reports. xUnit creates a new class instance for each test. The
 * constructor registers a Reports collector on the monitor of the shared UnitAccess.Instance, and
 * Dispose disposes that instance, so tests wait for reported events instead of polling. A unit is
 * identified by its last octet n, which drives Uuid(n), At(n) and Unit(n, "tx"/"rx"). Expected
 * values follow from n as well: unit 21 is named "Unit-21" and has MAC 020000000015, where 0x15 =
 * 21. Only the first test passes true to UnitStandIn and relies on discovery; the others add units
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Extio3.Types;
using KVMClient;
using Xunit;

namespace Tests.KVMClient
{
    /// <summary>
    /// The monitoring jobs of UnitAccess against the stand-in units, each unit on its own loopback address.
    /// </summary>
    public sealed class UnitAccessTests : IDisposable
    {
        private static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// Every test works on the same UnitAccess.Instance; Dispose below tears it down after each
        /// one.
        /// </summary>
        private readonly UnitAccess access = UnitAccess.Instance;
        private readonly Reports reports = new Reports();

        public UnitAccessTests()
        {
            // The collector is registered before any test step runs, so early UnitAdded or
            // UnitChanged reports are not missed.
            this.access.Monitor.RegisterProgress(this.reports);
        }

        public void Dispose()
        {
            this.access.Dispose();
        }

        /// <summary>
        /// Gives a plain http URI. A unit found by discovery is later reported with an https URI.
        /// </summary>
        private static Uri At(int lastOctet)
        {
            return new Uri("http://127.0.0." + lastOctet);
        }

        /// <summary>
        /// Returns the first UnitChanged snapshot in which the unit with this octet is present and
        /// Responsive.
        /// </summary>
        private UnitSnapshot WaitResponsive(int lastOctet)
        {
            return this.reports.WaitFor(UnitSnapshotProgressType.UnitChanged, u => u.Uuid == UnitStandIn.Uuid(lastOctet) && u.IsPresent && u.Responsiveness == UnitResponsiveness.Responsive);
        }

        [Fact]
        public async Task BackgroundDiscoveryAddsAndFillsAUnit()
        {
            using (UnitStandIn units = new UnitStandIn(true, UnitStandIn.Unit(2, "tx")))
            {
                // UnitStandIn(true, ...) enables discovery, so the unit is reported without any
                // explicit add.
                await this.access.StartMonitoringAsync(None);

                // Discovery first reports UnitAdded. A later UnitChanged carrying a Context has
                // the details from the unit filled in: https URI, name "Unit-2", and MAC 02
                // followed by the octet as ten hex digits.
                this.reports.WaitFor(UnitSnapshotProgressType.UnitAdded, u => u.Uuid == UnitStandIn.Uuid(2));
                UnitSnapshot unit = this.reports.WaitFor(UnitSnapshotProgressType.UnitChanged, u => u.Uuid == UnitStandIn.Uuid(2) && u.Context != null);

                Assert.True(unit.IsPresent);
                Assert.Equal(UnitResponsiveness.Responsive, unit.Responsiveness);
                Assert.Equal("https://127.0.0.2/", unit.Uri.ToString());
                Assert.Equal("Unit-2", unit.LastKnownFriendlyName);
                Assert.Equal("020000000002", unit.PhysicalAddress);
                Assert.Equal(DeviceType.Transmitter, unit.DeviceType);
                Assert.Equal(UnitURN.Extio3Tx, unit.Urn);

                // After the unit stops reporting interfaces and is renamed, the change report
                // still carries the earlier MAC.
                units.Command("nointerfaces 127.0.0.2");
                units.Command("rename 127.0.0.2 Renamed");
                Assert.Equal("020000000002", this.reports.WaitFor(UnitSnapshotProgressType.UnitChanged, u => u.LastKnownFriendlyName == "Renamed").PhysicalAddress);
            }
        }

        [Fact]
        public async Task ScanFindsTheUnitsOfARange()
        {
            // Units exist only at .5 (tx) and .6 (rx) inside the scanned range .4 to .7.
            using (new UnitStandIn(false, UnitStandIn.Unit(5, "tx"), UnitStandIn.Unit(6, "rx")))
            {
                List<UnitDiscoveryEntry> found = new List<UnitDiscoveryEntry>();
                List<UnitIPProgressInfo> progress = new List<UnitIPProgressInfo>();
                IPV4AddressRange range;
                Assert.True(IPV4AddressRange.TryParse("127.0.0.4-127.0.0.7/29", out range));

                // The returned number counts the units found. Entries and progress arrive through
                // Progress<T> callbacks that can run after the await, hence the locks and
                // SpinUntil waits.
                int count = await this.access.ScanAddressRangeAsync(
                    range, None, TimeSpan.FromSeconds(2), 4,
                    new Progress<UnitDiscoveryEntry>(e => { lock (found) { found.Add(e); } }),
                    new Progress<UnitIPProgressInfo>(p => { lock (progress) { progress.Add(p); } }));

                Assert.Equal(2, count);
                Assert.True(SpinWait.SpinUntil(() => { lock (found) { return found.Count == 2; } }, 5000));
                // Ordering by host puts .5 (tx) before .6 (rx).
                Assert.Equal(new[] { UnitURN.Extio3Tx, UnitURN.Extio3Rx }, found.OrderBy(e => e.Uri.Host).Select(e => e.UnitTypeUrn));
                // Every progress report gives 6 as the total, and scanning must reach that count.
                Assert.True(SpinWait.SpinUntil(() => { lock (progress) { return progress.Any(p => p.CurrentScannedCount == 6); } }, 5000));
                Assert.All(progress, p => Assert.Equal(6, p.TotalScanCount));
                this.WaitResponsive(5);
                this.WaitResponsive(6);
                // Units found by the scan are also added to the monitor.
                Assert.Equal(new[] { UnitStandIn.Uuid(5), UnitStandIn.Uuid(6) }, this.access.Monitor.Units.Select(u => u.Uuid).OrderBy(u => u));

                // A second scan with 1 as the fourth argument and a 30-second cancellation limit
                // must again find both units, even though they are already monitored.
                using (CancellationTokenSource limit = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    Assert.Equal(2, await this.access.ScanAddressRangeAsync(
                        range, limit.Token, TimeSpan.FromSeconds(2), 1, new Progress<UnitDiscoveryEntry>(), new Progress<UnitIPProgressInfo>()));
                }
            }
        }

        [Fact]
        public async Task TryAddUnitAcceptsOnlyAUnitOfThatType()
        {
            using (new UnitStandIn(false, UnitStandIn.Unit(8, "tx")))
            {
                // Adding succeeds only when a unit answers at the URI and reports the requested
                // type. Nothing answers at .9.
                Assert.True(await this.access.Monitor.TryAddUnitAsync(UnitURN.Extio3Tx, At(8), None));
                Assert.False(await this.access.Monitor.TryAddUnitAsync(UnitURN.Extio3Rx, At(8), None));
                Assert.False(await this.access.Monitor.TryAddUnitAsync(UnitURN.Extio3Tx, At(9), None));
                this.WaitResponsive(8);
                Assert.Equal(new[] { UnitStandIn.Uuid(8) }, this.access.Monitor.Units.Select(u => u.Uuid));

                // Once monitoring is stopped, adding a unit throws InvalidOperationException.
                await this.access.StopMonitoringAsync(None);
                await Assert.ThrowsAsync<InvalidOperationException>(() => this.access.Monitor.TryAddUnitAsync(UnitURN.Extio3Tx, At(8), None));
            }
        }

        [Fact]
        public async Task AUnitThatGoesAwayIsReportedAbsentThenPresentAgain()
        {
            using (UnitStandIn units = new UnitStandIn(false, UnitStandIn.Unit(10, "tx")))
            {
                Assert.True(await this.access.Monitor.TryAddUnitAsync(UnitURN.Extio3Tx, At(10), None));
                this.WaitResponsive(10);

                // "away" makes the unit stop answering. It is then reported not present, with
                // Unknown responsiveness.
                units.Command("away 127.0.0.10");
                UnitSnapshot gone = this.reports.WaitFor(UnitSnapshotProgressType.UnitChanged, u => !u.IsPresent);
                Assert.Equal(UnitResponsiveness.Unknown, gone.Responsiveness);

                // Clearing drops the Responsive report from before the outage, so the next wait
                // can match only a fresh one.
                this.reports.Clear();
                units.Command("back 127.0.0.10");
                this.WaitResponsive(10);
            }
        }

        [Fact]
        public async Task CredentialsDecideTheUserPrivileges()
        {
            using (new UnitStandIn(false, UnitStandIn.Unit(11, "tx")))
            {
                Assert.True(await this.access.Monitor.TryAddUnitAsync(UnitURN.Extio3Tx, At(11), None));
                this.WaitResponsive(11);

                // Credentials are checked against the unit's user table and reported as
                // UnitUserTableChanged. admin/secret is an admin but not the default admin.
                this.access.SV2Credentials = new Credentials { UserName = "admin", Password = "secret" };
                UnitSnapshot unit = this.reports.WaitFor(UnitSnapshotProgressType.UnitUserTableChanged, u => u.UserPrivileges?.IsAuthorized == true);
                SV2UserPrivileges privileges = Assert.IsType<SV2UserPrivileges>(unit.UserPrivileges);
                Assert.True(privileges.IsAdmin);
                Assert.False(privileges.IsDefaultAdmin);

                // owner/secret is the default admin.
                this.access.SV2Credentials = new Credentials { UserName = "owner", Password = "secret" };
                unit = this.reports.WaitFor(UnitSnapshotProgressType.UnitUserTableChanged, u => (u.UserPrivileges as SV2UserPrivileges)?.IsDefaultAdmin == true);
                Assert.True(unit.UserPrivileges.IsAdmin);

                // Changing only the password keeps the user name "owner". The wrong password
                // leaves the user unauthorized and not an admin.
                this.access.SV2Password = "wrong";
                unit = this.reports.WaitFor(UnitSnapshotProgressType.UnitUserTableChanged, u => u.UserPrivileges?.IsAuthorized == false);
                Assert.False(unit.UserPrivileges.IsAdmin);
            }
        }

        [Fact]
        public async Task RemoveUnitReportsAndForgetsIt()
        {
            using (new UnitStandIn(false, UnitStandIn.Unit(12, "rx")))
            {
                Assert.True(await this.access.Monitor.TryAddUnitAsync(UnitURN.Extio3Rx, At(12), None));
                this.WaitResponsive(12);

                // Removal is by UUID. It reports UnitRemoved and leaves no units in the monitor.
                await this.access.Monitor.RemoveUnitAsync(UnitStandIn.Uuid(12), None);

                this.reports.WaitFor(UnitSnapshotProgressType.UnitRemoved, u => u.Uuid == UnitStandIn.Uuid(12));
                Assert.Empty(this.access.Monitor.Units);
            }
        }

        [Fact]
        public async Task ExclusionsRemoveUnitsAndRestoreThem()
        {
            using (new UnitStandIn(false, UnitStandIn.Unit(13, "tx"), UnitStandIn.Unit(14, "tx"), UnitStandIn.Unit(17, "rx")))
            {
                IExcludedUnits exclusion = this.access.Monitor.Exclusion;
                Func<string[]> monitored = () => this.access.Monitor.Units.Select(u => u.Uri.Host).OrderBy(h => h).ToArray();
                Assert.True(await this.access.Monitor.TryAddUnitAsync(UnitURN.Extio3Tx, At(13), None));
                Assert.True(await this.access.Monitor.TryAddUnitAsync(UnitURN.Extio3Tx, At(14), None));
                Assert.True(await this.access.Monitor.TryAddUnitAsync(UnitURN.Extio3Rx, At(17), None));

                // Exclusion works by UUID, by single address and by range text. The range .16 to
                // .18 covers .17, so all three units leave the monitor as soon as the awaits
                // complete.
                await exclusion.ExcludeUuidAsync(UnitStandIn.Uuid(13), None);
                await exclusion.ExcludeIpAddressAsync("127.0.0.14", None);
                await exclusion.ExcludeIpAddressRangeAsync("127.0.0.16-127.0.0.18/29", None);
                Assert.Empty(monitored());

                // Adding an excluded address neither throws nor adds the unit.
                await this.access.Monitor.TryAddUnitAsync(UnitURN.Extio3Tx, At(14), None);
                Assert.Empty(monitored());

                // Each restore brings back only what it excluded: the range brings back .17, the
                // UUID brings back .13, and RestoreAll brings back .14.
                Assert.True(await exclusion.RestoreIpAddressRangeAsync("127.0.0.16-127.0.0.18/29", None));
                Assert.Equal(new[] { "127.0.0.17" }, monitored());
                Assert.True(await exclusion.RestoreUuidAsync(UnitStandIn.Uuid(13), None));
                Assert.Equal(new[] { "127.0.0.13", "127.0.0.17" }, monitored());
                await exclusion.RestoreAllAsync(None);
                Assert.Equal(new[] { "127.0.0.13", "127.0.0.14", "127.0.0.17" }, monitored());
                this.WaitResponsive(14);

                // Invalid address text, whether an octet over 255 or too few octets, throws
                // ArgumentException.
                await Assert.ThrowsAsync<ArgumentException>(() => exclusion.ExcludeIpAddressAsync("127.0.0.300", None));
                await Assert.ThrowsAsync<ArgumentException>(() => exclusion.ExcludeIpAddressAsync("127.0.0", None));
            }
        }

        [Fact]
        public async Task StopSuspendsUnitsAndStartMonitorsThemAgain()
        {
            using (new UnitStandIn(false, UnitStandIn.Unit(20, "tx")))
            {
                await this.access.StartMonitoringAsync(None);
                Assert.True(await this.access.Monitor.TryAddUnitAsync(UnitURN.Extio3Tx, At(20), None));
                this.WaitResponsive(20);

                // Stopping keeps the units but reports them absent with Unknown responsiveness.
                // Clearing before the restart makes the wait below need a new Responsive report.
                await this.access.StopMonitoringAsync(None);
                UnitSnapshot suspended = this.access.Monitor.Units.Single();
                Assert.False(suspended.IsPresent);
                Assert.Equal(UnitResponsiveness.Unknown, suspended.Responsiveness);

                this.reports.Clear();
                await this.access.StartMonitoringAsync(None);
                this.WaitResponsive(20);
            }
        }

        [Fact]
        public async Task StoppedPlaybackLetsRecordingStart()
        {
            // The cast to UnitsMonitor reaches playback and recording. The test passes if
            // recording can start and stop after an empty playback was started and stopped.
            UnitsMonitor monitor = (UnitsMonitor)this.access.Monitor;
            monitor.StartPlayback(new StringReader(string.Empty), false);
            monitor.StopPlayback();

            await monitor.StartRecordingAsync(new StringWriter());
            await monitor.StopRecordingAsync();
        }

        [Fact]
        public async Task KnownUnitsAreAddedAbsentUntilSeen()
        {
            using (new UnitStandIn(false, UnitStandIn.Unit(21, "tx")))
            {
                // The unit with the other URN is not added. The two Extio3 units are added absent
                // and keep the given friendly names until seen.
                await this.access.Monitor.AddKnownUnitsAsync(new[]
                {
                    new KnownUnit(UnitURN.Extio3Tx, UnitStandIn.Uuid(21), At(21), "020000000015", default(UnitCapabilities), "Known TX"),
                    new KnownUnit(UnitURN.Extio3Rx, UnitStandIn.Uuid(22), At(22), "020000000016", default(UnitCapabilities), "Known RX"),
                    new KnownUnit("urn:schemas-upnp-org:device:other:1", UnitStandIn.Uuid(23), At(23), "020000000017", default(UnitCapabilities), "Other"),
                });

                UnitSnapshot[] units = this.access.Monitor.Units.OrderBy(u => u.Uuid).ToArray();
                Assert.Equal(new[] { UnitStandIn.Uuid(21), UnitStandIn.Uuid(22) }, units.Select(u => u.Uuid));
                Assert.False(this.reports.WaitFor(UnitSnapshotProgressType.UnitAdded, u => u.Uuid == UnitStandIn.Uuid(21)).IsPresent);
                Assert.False(this.reports.WaitFor(UnitSnapshotProgressType.UnitAdded, u => u.Uuid == UnitStandIn.Uuid(22)).IsPresent);
                Assert.Equal("Known RX", units[1].LastKnownFriendlyName);

                // Unit 21 is served, so it turns Responsive with its own name "Unit-21". Nothing
                // serves 22, so it stays absent.
                Assert.Equal("Unit-21", this.WaitResponsive(21).LastKnownFriendlyName);
                Assert.False(this.access.Monitor.Units.Single(u => u.Uuid == UnitStandIn.Uuid(22)).IsPresent);
                // GetKnownUnitsFromSnapshots throws NotSupportedException.
                Assert.Throws<NotSupportedException>(() => this.access.Monitor.GetKnownUnitsFromSnapshots());
            }
        }

        [Fact]
        public async Task ABusyUnitIsSlowToRespondThenRecovers()
        {
            using (UnitStandIn units = new UnitStandIn(false, UnitStandIn.Unit(24, "tx")))
            {
                Assert.True(await this.access.Monitor.TryAddUnitAsync(UnitURN.Extio3Tx, At(24), None));
                this.WaitResponsive(24);

                // A busy unit is reported SlowToRespond. After the reports are cleared and busy is
                // switched off, a new Responsive report is required.
                units.Command("busy 127.0.0.24 on");
                this.reports.WaitFor(UnitSnapshotProgressType.UnitChanged, u => u.Responsiveness == UnitResponsiveness.SlowToRespond);

                this.reports.Clear();
                units.Command("busy 127.0.0.24 off");
                this.WaitResponsive(24);
            }
        }
    }
}
