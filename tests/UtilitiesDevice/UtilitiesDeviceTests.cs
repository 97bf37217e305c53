using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mono.Unix;
using Mono.Unix.Native;
using Utilities.Device;
using Utilities.Internal.Shared;
using Xunit;

namespace Tests.UtilitiesDevice
{
    /// <summary>
    /// A minimal SettingsBase subclass with two serialized properties, used to test the save and
    /// load round trip.
    /// </summary>
    public class DisplaySettings : SettingsBase
    {
        public int Brightness { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Load returns an object, so this casts it back; the test expects null when the file does
        /// not exist.
        /// </summary>
        public static DisplaySettings LoadFrom(string file)
        {
            return (DisplaySettings)Load(file, typeof(DisplaySettings));
        }

        /// <summary>
        /// Save takes no path, so the target file is stored on FileName before the call.
        /// </summary>
        public void SaveTo(string file)
        {
            this.FileName = file;
            this.Save();
        }
    }

    /// <summary>
    /// A data contract with one member, the shape that ProtectedFile round-trips in its test.
    /// </summary>
    [DataContract]
    public class Secret
    {
        [DataMember]
        public string Password { get; set; }
    }

    public class UtilitiesDeviceTests
    {

        [Fact]
        public void ReadOnlySettingsReadsTypedValuesWithDefaults()
        {
            Directory.CreateDirectory("/rw/config");
            // The XML covers an integer, a dotted decimal, a boolean, a string, a value too large
            // for int and an unparsable value.
            File.WriteAllText("/rw/config/settings.xml", "<settings><twice>1</twice><twice>2</twice><video><fps>30</fps><off/><scale>1.5</scale><on>true</on></video><name>unit</name><big>9000000000</big><bad>x</bad></settings>");

            // Paths start at the root element, and the default argument's type picks how the text
            // is parsed.
            Assert.Equal(30, ReadOnlySettings.Get("settings/video/fps", 0));
            CultureInfo culture = CultureInfo.CurrentCulture;
            // In de-DE the comma is the decimal separator, so "1.5" only reads as 1.5 if parsing
            // ignores the current culture; the finally block restores the culture for later tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(1.5, ReadOnlySettings.Get("settings/video/scale", 0.0));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.True(ReadOnlySettings.Get("settings/video/on", false));
            Assert.Equal("unit", ReadOnlySettings.Get("settings/name"));
            // 9000000000 is above int.MaxValue (2147483647), so it reads only with a long default.
            Assert.Equal(9000000000L, ReadOnlySettings.Get("settings/big", 0L));
            // "x" cannot be parsed as an int, so the default 7 comes back instead of an exception.
            Assert.Equal(7, ReadOnlySettings.Get("settings/bad", 7));
            Assert.Equal("none", ReadOnlySettings.Get("settings/missing", "none"));
            // The one-argument overload returns an empty string for a missing path.
            Assert.Equal(string.Empty, ReadOnlySettings.Get("settings/missing"));
        }

        [Fact]
        public void SettingsSubclassSavesAndLoadsItself()
        {
            string file = Path.GetTempFileName();
            new DisplaySettings { Brightness = 80, Name = "left" }.SaveTo(file);

            DisplaySettings loaded = DisplaySettings.LoadFrom(file);

            Assert.Equal(80, loaded.Brightness);
            Assert.Equal("left", loaded.Name);
            Assert.Null(DisplaySettings.LoadFrom(file + ".missing"));

            // U+0001 is not allowed in XML 1.0, so the save throws; the next line expects the
            // earlier file still to hold "left".
            Assert.Throws<InvalidOperationException>(() => new DisplaySettings { Brightness = 20, Name = "bad\u0001" }.SaveTo(file));
            Assert.Equal("left", DisplaySettings.LoadFrom(file).Name);
        }

        [Fact]
        public void ProtectedFileRoundTripsAndRefusesMissingOrCorruptFiles()
        {
            string file = Path.GetTempFileName();
            Secret restored;

            Assert.True(ProtectedFile.Save(file, new Secret { Password = "p4ss" }));
            // The password must not appear as plain text in the saved file.
            Assert.DoesNotContain("p4ss", File.ReadAllText(file));
            Assert.True(ProtectedFile.Restore(file, out restored));
            Assert.Equal("p4ss", restored.Password);

            // Overwriting the file with eight arbitrary bytes should make Restore return false and
            // set the out value to null.
            File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            Assert.False(ProtectedFile.Restore(file, out restored));
            Assert.Null(restored);
            Assert.False(ProtectedFile.Restore(file + ".missing", out restored));
        }

        [Fact]
        public void RemotingFriendlyEventSignalsRegisteredHandlers()
        {
            RemotingFriendlyEvent<string> remotingEvent = new RemotingFriendlyEvent<string>();
            List<string> received = new List<string>();
            // Only the second handler signals this, and only for "async", so Wait below blocks
            // until the asynchronous delivery has run.
            CountdownEvent asyncDone = new CountdownEvent(1);
            EventHandler<string> handler = (sender, text) => { lock (received) { received.Add(text); } };
            remotingEvent.Register(handler);
            remotingEvent.Register((sender, text) => { if (text == "async") { asyncDone.Signal(); } });

            remotingEvent.Signal(this, "sync");
            // The true argument delivers asynchronously; the lock in the first handler guards the
            // list against that thread.
            remotingEvent.Signal(this, "async", true);
            Assert.True(asyncDone.Wait(5000));
            // Only the first handler is removed, so "after" never reaches the list.
            remotingEvent.Unregister(handler);
            remotingEvent.Signal(this, "after");

            // Sorting makes the check independent of delivery order: "sync" sorts above "async"
            // because 's' comes after 'a'.
            Assert.Equal(new[] { "sync", "async" }, received.OrderByDescending(s => s).ToArray());
        }

        [Fact]
        public void WatchdogNotifiesSystemdAndRunReturnsOnSignal()
        {
            // A fresh GUID gives each run its own socket path.
            string socketPath = Path.Combine(Path.GetTempPath(), "notify-" + Guid.NewGuid().ToString("N"));
            using (Socket notifySocket = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified))
            {
                notifySocket.Bind(new UnixEndPoint(socketPath));
                Environment.SetEnvironmentVariable("NOTIFY_SOCKET", socketPath);
                // WATCHDOG_USEC 200000 is 0.2 seconds, the interval named through the systemd
                // notify protocol.
                Environment.SetEnvironmentVariable("WATCHDOG_USEC", "200000");
                bool checkPasses = false;
                // While the check delegate returns false, no "WATCHDOG=1" datagram should arrive
                // within 500 ms, so Receive times out with a SocketException.
                using (WatchdogListener listener = new WatchdogListener(() => checkPasses))
                {
                    notifySocket.ReceiveTimeout = 500;
                    Assert.Throws<SocketException>(() => notifySocket.Receive(new byte[64]));

                    checkPasses = true;
                    byte[] buffer = new byte[64];
                    notifySocket.ReceiveTimeout = 5000;
                    Assert.Equal("WATCHDOG=1", Encoding.ASCII.GetString(buffer, 0, notifySocket.Receive(buffer)));

                    // Run is expected to block: after one second it must still be running, and a
                    // SIGTERM sent to this process must end it within five seconds.
                    Task run = Task.Run(() => listener.Run());
                    Thread.Sleep(1000);
                    Assert.False(run.IsCompleted);
                    Syscall.kill(Syscall.getpid(), Signum.SIGTERM);
                    Assert.True(run.Wait(5000));
                }

                // Stopped through its token, or disposed, a listener stops notifying.
                foreach (Action<WatchdogListener> stop in new Action<WatchdogListener>[]
                {
                    listener => listener.Run(new CancellationTokenSource(200).Token),
                    listener => { listener.RunAsThread(new CancellationTokenSource(200).Token); Thread.Sleep(400); },
                    listener => listener.Dispose(),
                })
                {
                    // Each stop path gets a fresh listener whose check always passes.
                    using (WatchdogListener listener = new WatchdogListener(() => true))
                    {
                        stop(listener);
                        // After stopping, any datagrams already queued are drained, up to 20 with
                        // a 200000 µs (0.2 s) poll each, so only notifications sent after the stop
                        // would fail the timeout check.
                        Thread.Sleep(300);
                        for (int i = 0; i < 20 && notifySocket.Poll(200000, SelectMode.SelectRead); i++)
                        {
                            notifySocket.Receive(new byte[64]);
                        }

                        notifySocket.ReceiveTimeout = 500;
                        Assert.Throws<SocketException>(() => notifySocket.Receive(new byte[64]));
                    }
                }
            }
        }

        [Fact]
        public void DnsLookupTakesNumberedPoolsAddressesAndLongDomains()
        {
            string[] addresses;
            Assert.True(DnsHostLookupHelper.TryGetHostAddresses("127.0.0.1", out addresses));
            Assert.Equal(new[] { "127.0.0.1" }, addresses);
            // A numbered pool host and a long top-level domain are both expected to be valid,
            // while the single-label "localhost" is not.
            Assert.True(DnsHostLookupHelper.IsHostValid("0.pool.ntp.org"));
            Assert.True(DnsHostLookupHelper.IsHostValid("time.example.technology"));
            Assert.False(DnsHostLookupHelper.IsHostValid("localhost"));
        }

        [Fact]
        public void WatchdogProcessInitTimesOutOrCompletes()
        {
            WatchdogProcessInit timedOut = new WatchdogProcessInit();
            // A 50 ms step that is never completed should leave IsAlive false after 500 ms.
            timedOut.StartStep(TimeSpan.FromMilliseconds(50));
            Thread.Sleep(500);
            Assert.False(timedOut.IsAlive);

            WatchdogProcessInit completed = new WatchdogProcessInit();
            completed.StartStep(TimeSpan.FromMilliseconds(300));
            // Completing well before the 300 ms deadline keeps IsAlive true after 600 ms.
            completed.Complete();
            Thread.Sleep(600);
            Assert.True(completed.InitCompleted);
            Assert.True(completed.IsAlive);
        }

        [Fact]
        public void NetInterfaceMonitorFindsAnAddressThroughConnman()
        {
            Assert.True(NetInterfaceMonitor.IsAtLeastOneAddressAssigned());
            Shell.Run("ip addr flush dev veth0");
            try
            {
                Assert.False(NetInterfaceMonitor.IsAtLeastOneAddressAssigned());
            }
            finally
            {
                Shell.Run("ip addr add 192.0.2.1/24 dev veth0");
            }
        }

        [Fact]
        public void NetInterfaceMonitorRaisesAddressChanges()
        {
            NetInterfaceMonitor monitor = new NetInterfaceMonitor();
            // Assert.Throws matches the exact type, so Start without an IPChanged subscriber must
            // throw plain Exception.
            Assert.Throws<Exception>(() => monitor.Start());

            List<IPChangedEventArgs> changes = new List<IPChangedEventArgs>();
            monitor.IPChanged += (sender, change) => { lock (changes) { changes.Add(change); } };
            monitor.Start();
            try
            {
                // Adding and then deleting an address on lo should raise two changes; SpinUntil
                // waits up to five seconds for both.
                Shell.Run("ip addr add 192.0.2.77/32 dev lo && ip addr del 192.0.2.77/32 dev lo");
                SpinWait.SpinUntil(() => changes.Count >= 2, 5000);

                NativeMethods.InterfaceChangeValue stale = new NativeMethods.InterfaceChangeValue { operation = 0, IPAdress = "192.0.2.99", InterfaceName = "lo", eventMark = 0 };
                // A value with operation 0 and eventMark 0, fed in directly, is expected to add
                // nothing to the list.
                monitor.OnIPChange(ref stale);
            }
            finally
            {
                monitor.Stop();
            }

            // Changes made after Stop must not be raised; the half-second sleep gives any late
            // event time to arrive.
            Shell.Run("ip addr add 192.0.2.78/32 dev lo && ip addr del 192.0.2.78/32 dev lo");
            Thread.Sleep(500);
            // The delete event reports "None" in place of the address.
            Assert.Equal(new[] { "ADD lo 192.0.2.77", "DELETE lo None" }, changes.Select(c => c.Operation + " " + c.InterfaceName + " " + c.IPAddress).ToArray());
        }

        [Fact]
        public void BoardInformationReportsTheBoardBudgets()
        {
            // Set before the board object is built, which the assertions expect to pick these
            // limits up.
            Environment.SetEnvironmentVariable("LIBERATUS_ENCODER_LIMIT", "4");
            Environment.SetEnvironmentVariable("LIBERATUS_DECODER_LIMIT", "2");

            LiberatusBoardInformation board = new LiberatusBoardInformation();

            Assert.Equal(4, board.EncodeBudget);
            Assert.Equal(2, board.DecodeBudget);
            Assert.Contains("Encoder limit: 4", board.ToString());
        }

        [Fact]
        public void NetworkInterfaceExtensionsGiveTheIPv4AddressOfUpInterfaces()
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

            Assert.Equal("192.0.2.1", interfaces.Single(i => i.Name == "veth0").GetIPv4Address());
            Assert.False(interfaces.Single(i => i.Name == "veth1").HasIPv4Address());
        }
    }
}
