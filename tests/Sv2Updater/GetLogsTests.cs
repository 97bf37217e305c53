using System.IO;
using System.Linq;
using Xunit;

namespace Tests.Sv2Updater
{
    /// <summary>
    /// Get Logs run from the window against the stand-in devices.
    /// </summary>
    public class GetLogsTests
    {
        [Fact]
        public void GetLogsCopiesEveryDevicesArchives()
        {
            using (Sv2Bench bench = new Sv2Bench("serial=TX0011,version=2.1.0,product=SV2TX,hw=2,usb=1", "serial=TX0012,version=2.1.0,product=SV2TX,hw=2,usb=1"))
            {
                Sv2Bench.WritePackage(bench.AppFolder, "2.1.0");
                bench.StartUpdater();
                bench.WaitUntilDetected();
                Assert.True(bench.IsViewable("Close"));
                // A stale archive is seeded so that the check below proves the file is rewritten,
                // not merely present.
                File.WriteAllText(Path.Combine(bench.AppFolder, "TX0011-logs.zip"), "an earlier archive");

                bench.Click("Get Logs");

                // Mono draws the message box's text itself, so only its OK button has a window name.
                bench.WaitUntil(() => bench.IsViewable("OK"), 120, "the message");
                Assert.NotEqual("an earlier archive", File.ReadAllText(Path.Combine(bench.AppFolder, "TX0011-logs.zip")));
                Assert.True(File.Exists(Path.Combine(bench.AppFolder, "TX0012-logs.zip")));
                string log = bench.DeviceLog("TX0011");
                // The whole log is passed as the assertion message, so a failure shows the real
                // order of the steps.
                Assert.True(log.IndexOf("lock extended boot1") < log.IndexOf("logs packed") && log.IndexOf("logs packed") < log.LastIndexOf("unlock"), log);

                bench.Click("OK");
                bench.Click("Close");
                // Close only works once Get Logs has finished and the message is dismissed, so an
                // exit within 10 seconds shows that it was enabled again.
                Assert.True(bench.UpdaterExited(10), "Close is enabled again");
            }
        }

        [Fact]
        public void GetLogsFailsWhenADeviceDoesNotBootItsFirstPartition()
        {
            using (Sv2Bench bench = new Sv2Bench("serial=TX0013,version=2.1.0,product=SV2TX,hw=2,usb=1,stopboot=/dev/mmcblk0p2"))
            {
                Sv2Bench.WritePackage(bench.AppFolder, "2.1.0");
                bench.StartUpdater();
                bench.WaitUntilDetected();
                Assert.True(bench.IsViewable("Close"));

                bench.Click("Get Logs");

                bench.WaitUntil(() => bench.IsViewable("OK"), 60, "the failure message");
                // The device must fail before its storage is mounted, so the archive checked next
                // must not exist either.
                Assert.DoesNotContain("storage mounted", bench.DeviceLog("TX0013"));
                Assert.False(File.Exists(Path.Combine(bench.AppFolder, "TX0013-logs.zip")));
            }
        }
    }
}
