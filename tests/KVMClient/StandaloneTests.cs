/*
 * Tests parts of the client that need no monitored unit: hot key validation and duplicate
 * detection, IPv4 address and range parsing, certificate acceptance, MAC lookup through the ARP
 * table, FTP transfers and logging. Several tests depend on the host. They run openssl and ip
 * through Shell.Run, need an interface named veth0 and the right to change its neighbour table,
 * and start python3 with pyftpdlib. The logging test changes static LoggerManager settings and
 * puts them back in finally, so later tests see the previous factory and level.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Extio3.Types;
using KVMClient;
using log4net.Appender;
using log4net.Config;
using Xunit;

namespace Tests.KVMClient
{
    public class StandaloneTests
    {
        /// <summary>
        /// Builds a combination from one active key and any number of dead keys; Combo(Key.F1)
        /// passes an empty dead-key array.
        /// </summary>
        private static KeyCombination Combo(Key active, params Key[] dead)
        {
            return new KeyCombination(active, dead);
        }


        [Fact]
        public void HotKeyCombinationsFollowTheRules()
        {
            // Accepted by the test: an F key with one control key, a letter with control plus
            // right alt, ScrollLock alone, and the empty combination None.
            Assert.True(HotKeysHelper.IsValidKeyCombination(Combo(Key.F1, Key.LeftControl)));
            Assert.True(HotKeysHelper.IsValidKeyCombination(Combo(Key.A, Key.LeftControl, Key.RightAlt)));
            Assert.True(HotKeysHelper.IsValidKeyCombination(Combo(Key.ScrollLock)));
            Assert.True(HotKeysHelper.IsValidKeyCombination(KeyCombination.None));

            // Rejected by the test: F1 with no other key, F1 with one or two shifts, control, alt
            // and shift together, ErrorRollOver as the active key, ScrollLock with a dead key, and
            // any combination holding a GUI key.
            Assert.False(HotKeysHelper.IsValidKeyCombination(Combo(Key.F1)));
            Assert.False(HotKeysHelper.IsValidKeyCombination(Combo(Key.F1, Key.LeftShift)));
            Assert.False(HotKeysHelper.IsValidKeyCombination(Combo(Key.F1, Key.LeftShift, Key.RightShift)));
            Assert.False(HotKeysHelper.IsValidKeyCombination(Combo(Key.F1, Key.LeftControl, Key.LeftAlt, Key.LeftShift)));
            Assert.False(HotKeysHelper.IsValidKeyCombination(Combo(Key.ErrorRollOver, Key.LeftControl)));
            Assert.False(HotKeysHelper.IsValidKeyCombination(Combo(Key.ScrollLock, Key.LeftControl)));
            Assert.False(HotKeysHelper.IsValidKeyCombination(Combo(Key.F1, Key.LeftControl, Key.LeftGui)));
        }

        [Fact]
        public void HotKeyDuplicatesAreFoundAcrossTransmittersAndOsd()
        {
            // tx1 and tx2 use the same keys in a different dead-key order, tx3 and tx4 share None,
            // tx5 matches the OSD combination, and tx6 uses F2 alone, which is invalid by the
            // rules above.
            HotKeysSettings settings = new HotKeysSettings
            {
                TransmitterInvokesByUuid = new Dictionary<string, KeyCombination>
                {
                    ["tx1"] = Combo(Key.D1, Key.LeftControl, Key.LeftAlt),
                    ["tx2"] = Combo(Key.D1, Key.LeftAlt, Key.LeftControl),
                    ["tx3"] = KeyCombination.None,
                    ["tx4"] = KeyCombination.None,
                    ["tx5"] = Combo(Key.O, Key.RightControl),
                    ["tx6"] = Combo(Key.F2),
                },
                OSDInvoke = Combo(Key.O, Key.RightControl),
            };

            Tuple<bool, List<string>, List<HotKeysHelper.DuplicateElement>> result = HotKeysHelper.AreHotKeysValid(settings);

            // Item1 is the overall verdict, Item2 the UUIDs whose combination is invalid, and
            // Item3 the duplicate groups. The expected groups show three things: dead-key order is
            // ignored, shared None entries are not reported as duplicates, and the OSD entry
            // appears as "OSD" after the transmitter. The groups are sorted here so that their
            // order in the result does not matter.
            Assert.False(result.Item1);
            Assert.Equal(new[] { "tx6" }, result.Item2);
            Assert.Equal(
                new[] { "tx1 tx2", "tx5 OSD" },
                result.Item3.Select(d => string.Join(" ", d.Uuids)).OrderBy(s => s).ToArray());

            // Removing tx2 and tx6 and moving the OSD to Alt+F12 clears both the duplicate groups
            // and the invalid entry, so the verdict becomes true.
            settings.TransmitterInvokesByUuid.Remove("tx2");
            settings.TransmitterInvokesByUuid.Remove("tx6");
            settings.OSDInvoke = Combo(Key.F12, Key.LeftAlt);
            Assert.True(HotKeysHelper.AreHotKeysValid(settings).Item1);
        }

        [Fact]
        public void AddressesAndRangesParseFormatAndEnumerate()
        {
            IPV4Address address;
            Assert.True(IPV4Address.TryParse("192.168.1.20", out address));
            Assert.Equal("192.168.1.20", address.ToString());
            Assert.Equal(20, address.OctetD);
            // 256 is out of octet range and three octets are too few; a failed parse leaves the
            // out value null.
            Assert.False(IPV4Address.TryParse("192.168.1.256", out address));
            Assert.False(IPV4Address.TryParse("192.168.1", out address));
            Assert.Null(address);

            IPV4AddressRange range;
            Assert.True(IPV4AddressRange.TryParse("10.0.0.252-10.0.0.255/24", out range));
            Assert.Equal("10.0.0.252-10.0.0.255/24", range.ToString());
            Assert.Equal(new[] { "http://10.0.0.252/", "http://10.0.0.253/", "http://10.0.0.254/" }, range.Select(uri => uri.ToString()).ToArray());
            Assert.True(range.Contains(new IPV4Address(new byte[] { 10, 0, 0, 255 })));
            Assert.False(range.Contains(new IPV4Address(new byte[] { 10, 0, 1, 0 })));

            // A full /24 leaves out the network address .0 and the broadcast address .255, so 256
            // - 2 = 254 addresses are usable, and enumeration gives the same count.
            Assert.True(IPV4AddressRange.TryParse("192.168.2.0-192.168.2.255/24", out range));
            Assert.Equal(254, range.UsableAddressCount);
            Assert.Equal(254, range.Count());

            // Ends given in reverse order are swapped, so the text reads from low to high.
            Assert.True(IPV4AddressRange.TryParse("10.0.0.9-10.0.0.3/24", out range));
            Assert.Equal("10.0.0.3-10.0.0.9/24", range.ToString());

            Assert.True(IPV4AddressRange.TryParse("10.0.0.250-10.0.1.5/24", out range));
            Assert.Equal(10, range.UsableAddressCount);
            Assert.Equal(10, range.Count());
            Assert.DoesNotContain(new Uri("http://10.0.1.0/"), range);
            range.LastAddress = new IPV4Address(new byte[] { 10, 0, 1, 9 });
            Assert.Equal("10.0.0.250-10.0.1.9/24", range.ToString());
            // Addresses are ordered octet by octet from the first, so 192.x ranks above 10.x.
            Assert.True(new IPV4Address(new byte[] { 192, 168, 1, 1 }) > new IPV4Address(new byte[] { 10, 0, 0, 1 }));

            // The prefix must follow the second address, every octet must be numeric, and blank
            // text fails.
            Assert.False(IPV4AddressRange.TryParse("10.0.0.1/24-10.0.0.9", out range));
            Assert.False(IPV4AddressRange.TryParse("10.0.0.1-10.0.0.x/24", out range));
            Assert.False(IPV4AddressRange.TryParse(" ", out range));
        }

        [Fact]
        public void SelfSignedCertificatesMustStillNameTheUnit()
        {
            // Writes a one-day self-signed RSA certificate with subject CN "elsewhere" to a unique
            // temp file. The key goes to /dev/null because only the certificate is read.
            string pem = Path.Combine(Path.GetTempPath(), "cert-" + Guid.NewGuid().ToString("N") + ".pem");
            Shell.Run($"openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=elsewhere -keyout /dev/null -out {pem} 2>/dev/null");
            X509Certificate certificate = new X509Certificate2(pem);
            try
            {
                // With a null sender and chain, chain errors alone are accepted, but the same
                // errors plus a name mismatch are refused.
                Assert.True(UnitAccess.ValidateRemoteCertificateDelegate(null, certificate, null, SslPolicyErrors.RemoteCertificateChainErrors));
                Assert.False(UnitAccess.ValidateRemoteCertificateDelegate(null, certificate, null, SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
            }
            finally
            {
                // Disposes the shared UnitAccess instance even when an assertion fails.
                UnitAccess.Instance.Dispose();
            }
        }

        [Fact]
        public async Task MacAddressComesFromTheArpTable()
        {
            Shell.Run("ip neigh replace 192.0.2.50 lladdr 02:aa:bb:cc:dd:0e dev veth0 nud permanent");

            Assert.Equal("02AABBCCDD0E", await UnitPhysicalAddress.GetMACAddressAsync("192.0.2.50", CancellationToken.None));
            Assert.Equal("000000000000", await UnitPhysicalAddress.GetMACAddressAsync(IPAddress.Parse("192.0.2.51"), CancellationToken.None));
            Assert.Equal("0A0B0C0D0E0F", UnitPhysicalAddress.MACAddressToFormattedString(PhysicalAddress.Parse("0A-0B-0C-0D-0E-0F")));
            Assert.Equal("000000000000", UnitPhysicalAddress.MACAddressToFormattedString(PhysicalAddress.None));
        }

        [Fact]
        public async Task FtpTransfersFilesBothWays()
        {
            string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"))).FullName;
            string local = Path.Combine(Path.GetTempPath(), "ftp-source-" + Guid.NewGuid().ToString("N"));
            // The 300000 bytes follow (i * 7) mod 256, so a chunk that lands in the wrong place
            // changes the compared content.
            byte[] content = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(local, content);

            // Binding to port 0 lets the OS pick a free port, which is then released for the FTP
            // server to bind.
            TcpListener portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            int port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();
            // pyftpdlib serves root on loopback, and -w grants write access so the upload can be
            // stored.
            using (Process server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -d {root}") { UseShellExecute = false, RedirectStandardError = true }))
            {
                try
                {
                    // Polls for up to 10 seconds until a TCP connect succeeds, because the server
                    // starts in the background.
                    SpinWait.SpinUntil(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, 10000);
                    List<double> reports = new List<double>();
                    // Progress<T> calls back through the captured synchronization context or the
                    // thread pool, so reports can arrive after the await returns. The lock and the
                    // 2-second wait below allow for this.
                    Progress<double> progress = new Progress<double>(p => { lock (reports) { reports.Add(p); } });

                    Assert.True(await FtpCommunication.SendFileAsync(local, $"ftp://127.0.0.1:{port}/upload.bin", progress));
                    Assert.Equal(content, File.ReadAllBytes(Path.Combine(root, "upload.bin")));
                    SpinWait.SpinUntil(() => { lock (reports) { return reports.Count > 0; } }, 2000);
                    Assert.NotEmpty(reports);

                    string downloaded = local + ".back";
                    Assert.True(await FtpCommunication.ReceiveFileAsync($"ftp://127.0.0.1:{port}/upload.bin", downloaded));
                    Assert.Equal(content, File.ReadAllBytes(downloaded));

                    // A missing local file and a missing remote file both give false rather than
                    // an exception.
                    Assert.False(await FtpCommunication.SendFileAsync(local + ".missing", $"ftp://127.0.0.1:{port}/none.bin", progress));
                    Assert.False(await FtpCommunication.ReceiveFileAsync($"ftp://127.0.0.1:{port}/none.bin", downloaded));

                    // Port + 1 is expected to have no listener. The send must end with false
                    // within 20 seconds rather than hang.
                    Task<bool> unreachable = FtpCommunication.SendFileAsync(local, $"ftp://127.0.0.1:{port + 1}/upload.bin", progress);
                    Assert.Same(unreachable, await Task.WhenAny(unreachable, Task.Delay(20000)));
                    Assert.False(unreachable.Result);
                }
                finally
                {
                    // Kill stops the server even when an assertion fails.
                    server.Kill();
                }
            }
        }

        [Fact]
        public void LoggersWriteMessagesAtAndAboveTheLevel()
        {
            // The factory and level are static, so they are saved here and restored in finally.
            ILoggerFactory previous = LoggerManager.LoggerFactory;
            LogLevel previousLevel = LoggerManager.LogLevel;
            try
            {
                // BasicConfigurator sends log4net root output to the memory appender. The rendered
                // text shows the expected form: the type's full name, then the calling method
                // name, then the message, joined by " | ".
                LoggerManager.LoggerFactory = new LoggerFactoryNet();
                MemoryAppender memory = new MemoryAppender();
                BasicConfigurator.Configure(memory);
                LoggerManager.GetLogger(typeof(StandaloneTests)).Info("through log4net");
                Assert.Contains(memory.GetEvents(), e => e.RenderedMessage == "Tests.KVMClient.StandaloneTests | LoggersWriteMessagesAtAndAboveTheLevel | through log4net");

                // The debug factory writes through Trace, which a listener captures into a
                // StringWriter. At level Warning, Info is dropped while Warn and ErrorFormat pass.
                StringWriter output = new StringWriter();
                TextWriterTraceListener listener = new TextWriterTraceListener(output);
                Trace.Listeners.Add(listener);
                LoggerManager.LoggerFactory = new LoggerFactoryDebug();
                LoggerManager.LogLevel = LogLevel.Warning;
                ILogger logger = LoggerManager.GetLogger(typeof(StandaloneTests));
                logger.Info("hidden");
                logger.Warn("shown warning");
                logger.ErrorFormat("shown {0}", "error");
                // Removing the listener before reading keeps later trace output out of this
                // writer.
                Trace.Listeners.Remove(listener);

                string text = output.ToString();
                Assert.DoesNotContain("hidden", text);
                Assert.Contains("Tests.KVMClient.StandaloneTests | LoggersWriteMessagesAtAndAboveTheLevel | shown warning", text);
                Assert.Contains("shown error", text);
            }
            finally
            {
                LoggerManager.LoggerFactory = previous;
                LoggerManager.LogLevel = previousLevel;
            }
        }
    }
}
