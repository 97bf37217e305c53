using System.IO;
using System.Linq;
using Xunit;

namespace Tests.Sv2Updater
{
    /// <summary>
    /// Firmware updates run from the window, as their user runs them, against the stand-in devices.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// A TX at 2.0.0 with a remote RX at 2.0.0, both older than the 2.1.0 package.
        /// </summary>
        private const string Outdated = "serial=TX0001,version=2.0.0,product=SV2TX,hw=2,usb=1,remote=RX0001:2.0.0:SV2RX:2";

        [Fact]
        public void UpdateClickedUpdatesTheSelectedDevice()
        {
            using (Sv2Bench bench = new Sv2Bench(Outdated, "serial=TX0002,version=2.1.0,product=SV2TX,hw=2,usb=1"))
            {
                Sv2Bench.WritePackage(bench.AppFolder, "2.1.0");
                bench.StartUpdater();
                // TX0001 is not in the list of serials to wait for.
                bench.WaitUntilDetected("TX0002", "RX0001");

                bench.Click("Update");

                bench.WaitUntil(() => bench.IsViewable("Close"), 90, "the end of the update");
                // TX0001 and RX0001 show the same address, hidraw100; TX0002 is at hidraw101.
                Assert.Equal(new[] { "TX0001", "Address: hidraw100", "2.1.0", "Up to date" }, bench.Row("TX0001"));
                Assert.Equal(new[] { "RX0001", "Address: hidraw100", "2.1.0", "Up to date" }, bench.Row("RX0001"));
                Assert.Equal(new[] { "TX0002", "Address: hidraw101", "2.1.0", "Up to date" }, bench.Row("TX0002"));
                string log = bench.DeviceLog("TX0001");
                Assert.Contains("time of TX set to", log);
                Assert.Contains("time of RX set to", log);
                Assert.Contains("rebooting to /dev/mmcblk0p1", log);
                Assert.Contains("storage mounted", log);
                Assert.Contains("updated to 2.1.0", log);
                // Sorted ordinally. edid.bin is not among these files, unlike the storage checked
                // in GoUpdatesByItselfAndExits.
                Assert.Equal(new[] { "Tools.tar.gz", "fw.bin", "sv2-2.1.0.xml", "sv2-2.1.0.xml.sig" }, Directory.GetFiles(bench.DeviceStorage("TX0001")).Select(Path.GetFileName).OrderBy(f => f, System.StringComparer.Ordinal));
                Assert.DoesNotContain("updated", bench.DeviceLog("TX0002"));
                Assert.Contains("Updating", File.ReadAllText(Path.Combine(bench.AppFolder, "TX0001.log")));
            }
        }

        [Fact]
        public void GoUpdatesByItselfAndExits()
        {
            using (Sv2Bench bench = new Sv2Bench("serial=TX0005,version=2.0.0,product=SV2TX,hw=2,usb=1,boot=/dev/mmcblk0p1"))
            {
                Sv2Bench.WritePackage(bench.AppFolder, "2.1.0");
                // With these switches the updater runs the update on its own and exits, with no
                // clicks.
                bench.StartUpdater("/g", "/update=all", "/ex");

                Assert.True(bench.UpdaterExited(90), "the updater exits when the update ends");
                Assert.Contains("updated to 2.1.0", bench.DeviceLog("TX0005"));
                // The device is already started with boot=/dev/mmcblk0p1, so no reboot is logged.
                Assert.DoesNotContain("rebooting", bench.DeviceLog("TX0005"));
                Assert.True(File.Exists(Path.Combine(bench.DeviceStorage("TX0005"), "edid.bin")));
                // The console line names the device by its full hidraw path under the bench root.
                Assert.Contains("[" + bench.Root + "/dev/hidraw100] UPDATE STATUS -> OK", bench.Output);
            }
        }

        [Fact]
        public void ASpoiledCopyFailsOnlyThatDevice()
        {
            using (Sv2Bench bench = new Sv2Bench("serial=TX0006,version=2.0.0,product=SV2TX,hw=2,usb=1,corrupt=fw.bin", "serial=TX0007,version=2.0.0,product=SV2TX,hw=2,usb=1"))
            {
                Sv2Bench.WritePackage(bench.AppFolder, "2.1.0");
                // Only /g is given here, and the updater is still expected to exit.
                bench.StartUpdater("/g");

                Assert.True(bench.UpdaterExited(90));
                Assert.Contains("update failed: altered file fw.bin", bench.DeviceLog("TX0006"));
                Assert.Contains("updated to 2.1.0", bench.DeviceLog("TX0007"));
                Assert.Contains("TX0006: Update failed: altered file fw.bin", bench.Output);
            }
        }

        [Fact]
        public void ClosingDuringAnUpdateAsksFirst()
        {
            using (Sv2Bench bench = new Sv2Bench(Outdated))
            {
                Sv2Bench.WritePackage(bench.AppFolder, "2.1.0");
                bench.StartUpdater();
                bench.WaitUntilDetected("RX0001");
                bench.Click("Update");
                // Waits until the reboot starts, so the close request arrives in the middle of the
                // update.
                bench.WaitUntil(() => bench.DeviceLog("TX0001").Contains("rebooting"), 30, "the update");

                bench.Close("SV2 Updater over USB 2.1.0");
                bench.WaitUntil(() => bench.IsViewable("Cancel"), 10, "the question");
                // Cancel answers the question, so the update goes on.
                bench.Click("Cancel");

                bench.WaitUntil(() => bench.IsViewable("Close"), 90, "the end of the update");
                // With 0 seconds the check is immediate; the updater must still be running.
                Assert.False(bench.UpdaterExited(0));
            }
        }
    }
}
