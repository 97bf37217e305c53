/*
 * Starts the updater application against a bench of simulated USB devices and a package file
 * written into its folder, then checks what the window shows and how it exits. Each test builds an
 * Sv2Bench from device descriptor strings, writes the package, starts the updater and polls the
 * window until the expected rows or buttons appear. The tests cover a normal listing, a run where
 * nothing needs updating, and a package whose content was changed after it was written.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests.Sv2Updater
{
    /// <summary>
    /// The updater window, started as its user starts it, beside a test package, with stand-in devices.
    /// </summary>
    public class UpdaterWindowTests
    {
        /// <summary>
        /// Reports version 2.0.0, below the 2.1.0 package, and carries a remote receiver entry, so
        /// it yields two rows that both need an update.
        /// </summary>
        private const string Outdated = "serial=TX0001,version=2.0.0,product=SV2TX,hw=2,usb=1,remote=RX0001:2.0.0:SV2RX:2";
        private const string Current = "serial=TX0002,version=2.1.0,product=SV2TX,hw=2,usb=1";

        /// <summary>
        /// Three devices cover the three statuses: outdated, current, and a product (SV2XX) that
        /// the package has nothing for.
        /// </summary>
        [Fact]
        public void StartListsEachDeviceWithVersionAndStatus()
        {
            using (Sv2Bench bench = new Sv2Bench(Outdated, Current, "serial=TX0003,version=2.0.0,product=SV2XX,hw=2,usb=1"))
            {
                Sv2Bench.WritePackage(bench.AppFolder, "2.1.0");
                bench.StartUpdater();

                // Polls for up to 30 seconds, because rows appear only after the updater has
                // scanned the devices.
                bench.WaitUntil(() => bench.Row("TX0003") != null && bench.Row("TX0001")?.Contains("Update required") == true, 30, "the rows");
                // The title carries the package version 2.1.0 written above; when the package is
                // altered the title drops it.
                Assert.Contains(bench.Windows(), w => w.Name == "SV2 Updater over USB 2.1.0");
                Assert.Equal(new[] { "TX0001", "Address: hidraw100", "2.0.0", "Update required" }, bench.Row("TX0001"));
                // The remote receiver gets its own row, with the address of the transmitter it
                // hangs off (hidraw100) and the version from its remote entry.
                Assert.Equal(new[] { "RX0001", "Address: hidraw100", "2.0.0", "Update required" }, bench.Row("RX0001"));
                // The second device passed to the bench is expected at hidraw101, one past the
                // first.
                Assert.Equal(new[] { "TX0002", "Address: hidraw101", "2.1.0", "Up to date" }, bench.Row("TX0002"));
                Assert.Equal("NoPackage", bench.Row("TX0003").Last());
                bench.WaitUntil(() => bench.IsViewable("Get Logs"), 10, "Get Logs");
                Assert.True(bench.IsViewable("Update"));
            }
        }

        [Fact]
        public void WithNothingToUpdateTheButtonCloses()
        {
            using (Sv2Bench bench = new Sv2Bench(Current, "serial=TX0004,version=2.1.0,product=SV2TX,hw=2,usb=0"))
            {
                Sv2Bench.WritePackage(bench.AppFolder, "2.1.0");
                bench.StartUpdater();

                // With every device current, a Close button is expected where Update would be, and
                // Get Logs stays hidden.
                bench.WaitUntil(() => bench.IsViewable("Close"), 30, "the Close button");
                Assert.False(bench.IsViewable("Get Logs"));
                bench.Click("Close");
                Assert.True(bench.UpdaterExited(10));
            }
        }

        [Fact]
        public void AnUnsignedOrAlteredPackageIsDropped()
        {
            using (Sv2Bench bench = new Sv2Bench(Outdated))
            {
                string package = Sv2Bench.WritePackage(bench.AppFolder, "2.1.0");
                // Appending text after writing changes the package content, so the updater should
                // reject it.
                File.AppendAllText(package, "<!-- altered -->");
                bench.StartUpdater();

                // The bare title, without a version, shows that no package was accepted.
                bench.WaitUntil(() => bench.Windows().Any(w => w.Name == "SV2 Updater over USB"), 30, "the window");
                // Waits three seconds so the assertions below show that rows never appear, not
                // just that they have not appeared yet.
                System.Threading.Thread.Sleep(3000);
                Assert.Null(bench.Row("TX0001"));
                Assert.DoesNotContain(bench.Windows(), w => w.Name == "Close");
                Assert.DoesNotContain("INFO", bench.Output ?? string.Empty);

                // The "/g" run has no valid package either, so it is expected to find nothing to
                // update and exit by itself within 30 seconds.
                bench.StartUpdater("/g");
                Assert.True(bench.UpdaterExited(30), "the automatic run ends with nothing to update");
            }
        }
    }
}
