using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Unix.Native;
using Xunit;

namespace Tests.Sv2Updater
{
    /// <summary>
    /// One window of the updater, as X11 lists it: Mono names each control's window after its text.
    /// </summary>
    internal sealed class XWindow
    {
        public string Id;
        public string Name;
        /// <summary>
        /// The number of leading spaces on the xwininfo line, which gives the window's nesting.
        /// </summary>
        public int Depth;
        public XWindow Parent;
    }

    /// <summary>
    /// Runs the updater as its user does, under the run's X server, beside signed test packages,
    /// with the SV2 device stand-in (stubs/sv2device) playing the devices.
    /// </summary>
    internal sealed class Sv2Bench : IDisposable
    {
        /// <summary>
        /// The repository root, four levels above the test assembly's folder.
        /// </summary>
        public static readonly string Repository = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Sv2Bench).Assembly.Location), "../../../.."));

        public readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sv2-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Every process started by Start; the list also serves as the lock that guards Output.
        /// </summary>
        private readonly List<Process> processes = new List<Process>();
        private Process updater;

        public Sv2Bench(params string[] devices)
        {
            AppFolder = Directory.CreateDirectory(Path.Combine(Root, "app")).FullName;
            // Copies the Debug net48 build output, without subfolders.
            foreach (string file in Directory.GetFiles(Path.Combine(Repository, "Sv2Updater/bin/Debug/net48")))
            {
                File.Copy(file, Path.Combine(AppFolder, Path.GetFileName(file)));
            }

            Process device = Start("/usr/bin/python3", Path.Combine(Repository, "stubs/sv2device/sv2device.py") +
                $" --sysfs-root {Root}/sys --dev-root {Root}/dev --media-root {Root}/media --state-dir {Root}/state --reboot-seconds 1" +
                string.Concat(devices.Select(d => " --device " + d)), Root);
            Assert.Equal("ready", device.StandardOutput.ReadLine());
        }

        public string AppFolder { get; private set; }

        public string Output { get; private set; }

        /// <summary>
        /// Writes a package of one primary firmware component and one support file into the folder, signed.
        /// </summary>
        public static string WritePackage(string folder, string version, bool sign = true)
        {
            // 4000 bytes whose values wrap around as bytes and depend on the version string's
            // length.
            File.WriteAllBytes(Path.Combine(folder, "fw.bin"), Enumerable.Range(0, 4000).Select(i => (byte)(i * 31 + version.Length)).ToArray());
            File.WriteAllText(Path.Combine(folder, "Tools.tar.gz"), "tools " + version);
            File.WriteAllText(Path.Combine(folder, "edid.bin"), "edid " + version);
            string package = Path.Combine(folder, "sv2-" + version + ".xml");
            // Size and MD5 are computed from the files written just above, so those files must
            // exist before this call.
            File.WriteAllText(package, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<Package>
  <ProductIdentifier>SV2TX</ProductIdentifier>
  <ProductIdentifier>SV2RX</ProductIdentifier>
  <MinimumHardwareVersion>1</MinimumHardwareVersion>
  <MaximumHardwareVersion>3</MaximumHardwareVersion>
  <DevicePath>/dev/mmcblk0p1</DevicePath>
  <SupportFile><File>Tools.tar.gz</File>{Describe(folder, "Tools.tar.gz")}</SupportFile>
  <Firmware><PrimaryComponent/><Name>FIRMWARE</Name><Group>SV2</Group><File>fw.bin</File>{Describe(folder, "fw.bin")}<Version>{version}</Version></Firmware>
  <Run><Name>EDID</Name><Group>SV2</Group><File>edid.bin</File>{Describe(folder, "edid.bin")}<Version>%filemd5%</Version><UpdateCondition>NotEqual</UpdateCondition></Run>
</Package>
");
            if (sign)
            {
                Shell.Run(Path.Combine(Repository, "stubs/package-signing/sign.sh") + " " + package);
            }

            return package;
        }

        private static string Describe(string folder, string file)
        {
            byte[] data = File.ReadAllBytes(Path.Combine(folder, file));
            using (MD5 md5 = MD5.Create())
            {
                // The MD5 is written as lowercase hex without dashes.
                return $"<Size>{data.Length}</Size><MD5>{BitConverter.ToString(md5.ComputeHash(data)).Replace("-", string.Empty).ToLower()}</MD5>";
            }
        }

        public void StartUpdater(params string[] arguments)
        {
            // The arguments are joined with spaces and not quoted.
            updater = Start("mono", "Sv2Updater.exe " + string.Join(" ", arguments), AppFolder);
            // Output lines arrive on another thread, so they are appended under the processes
            // lock.
            updater.OutputDataReceived += (sender, line) => { lock (processes) { Output += line.Data + "\n"; } };
            updater.BeginOutputReadLine();
        }

        public bool UpdaterExited(int seconds)
        {
            return updater.WaitForExit(seconds * 1000);
        }

        public string DeviceLog(string serial)
        {
            return File.ReadAllText(Path.Combine(Root, "state", serial, "logs", "device.log"));
        }

        public string DeviceStorage(string serial)
        {
            return Path.Combine(Root, "state", serial, "storage");
        }

        /// <summary>
        /// The updater's windows, from the X server's window tree.
        /// </summary>
        public List<XWindow> Windows()
        {
            List<XWindow> windows = new List<XWindow>();
            Stack<XWindow> parents = new Stack<XWindow>();
            using (Process list = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                foreach (string line in list.StandardOutput.ReadToEnd().Split('\n'))
                {
                    Match match = Regex.Match(line, "^( *)(0x[0-9a-f]+) (?:\"(.*)\"|\\(has no name\\))");
                    if (match.Success)
                    {
                        XWindow window = new XWindow { Id = match.Groups[2].Value, Name = match.Groups[3].Success ? match.Groups[3].Value : null, Depth = match.Groups[1].Length };
                        // Pops back to the nearest shallower window. With depths 2, 5, 8 and then
                        // 5, the second depth-5 window gets the depth-2 window as its parent.
                        while (parents.Count > 0 && parents.Peek().Depth >= window.Depth)
                        {
                            parents.Pop();
                        }

                        window.Parent = parents.Count > 0 ? parents.Peek() : null;
                        parents.Push(window);
                        windows.Add(window);
                    }
                }
            }

            return windows;
        }

        /// <summary>
        /// The texts of a device row: its serial number, address, version and status.
        /// </summary>
        public string[] Row(string serial)
        {
            List<XWindow> windows = Windows();
            XWindow label = windows.FirstOrDefault(w => w.Name == serial);
            // Returns the named siblings of the serial's label in tree order, or null when no
            // window carries that serial.
            return label == null ? null : windows.Where(w => w.Parent?.Id == label.Parent.Id && w.Name != null).Select(w => w.Name).ToArray();
        }

        public void WaitUntil(Func<bool> condition, int seconds, string what)
        {
            // Polls every 200 ms. On timeout the message lists every named window, to show what
            // was on screen.
            Assert.True(SpinWait.SpinUntil(() => { Thread.Sleep(200); return condition(); }, TimeSpan.FromSeconds(seconds)), "waited for " + what + "; windows: " +
                string.Join(", ", Windows().Where(w => w.Name != null).Select(w => w.Name)));
        }

        /// <summary>
        /// Waits until the rows have their status and detection has enabled the buttons (Get Logs shows then).
        /// </summary>
        public void WaitUntilDetected(params string[] serials)
        {
            // A row counts as detected once it shows four texts. With no serials given, only the
            // Get Logs check applies.
            WaitUntil(() => serials.All(s => Row(s)?.Length == 4) && IsViewable("Get Logs"), 30, "the detection");
            // Waits one more second after detection.
            Thread.Sleep(1000);
        }

        public bool IsViewable(string name)
        {
            XWindow window = Windows().FirstOrDefault(w => w.Name == name);
            if (window == null)
            {
                return false;
            }

            using (Process info = Process.Start(new ProcessStartInfo("xwininfo", "-id " + window.Id) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // xwininfo prints a map state, and only a mapped, visible window reports
                // IsViewable.
                return info.StandardOutput.ReadToEnd().Contains("IsViewable");
            }
        }

        public void Click(string name)
        {
            // Clicks 10 pixels into the window. First throws if no window has that name.
            Shell.Run($"xdotool mousemove --window {Windows().First(w => w.Name == name).Id} 10 10 click 1");
        }

        /// <summary>
        /// Asks the window to close, as a window manager's close button does (WM_DELETE_WINDOW).
        /// </summary>
        public void Close(string name)
        {
            IntPtr window = (IntPtr)Convert.ToInt64(Windows().First(w => w.Name == name).Id, 16);
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            // 24 longs fill an XEvent on a 64-bit system. Slots 4 to 7 are the window,
            // message_type, format and data.l[0] of an XClientMessageEvent.
            long[] clientMessage = new long[24];
            clientMessage[0] = 33; // ClientMessage
            clientMessage[4] = (long)window;
            clientMessage[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false);
            clientMessage[6] = 32; // format
            clientMessage[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
            // An empty event mask sends the event to the client that created the window.
            XSendEvent(display, window, false, IntPtr.Zero, clientMessage);
            XCloseDisplay(display);
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);

        [DllImport("libX11.so.6")]
        private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr eventMask, long[] clientMessage);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        public void Dispose()
        {
            foreach (Process process in processes)
            {
                if (!process.HasExited)
                {
                    // SIGTERM, then up to 5 seconds for each process to exit.
                    Syscall.kill(process.Id, Signum.SIGTERM);
                    process.WaitForExit(5000);
                }
            }
        }

        private Process Start(string program, string arguments, string folder)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = folder };
            start.EnvironmentVariables["USBHID_SYSFS_ROOT"] = Path.Combine(Root, "sys");
            start.EnvironmentVariables["USBHID_DEV_ROOT"] = Path.Combine(Root, "dev");
            Process process = Process.Start(start);
            processes.Add(process);
            return process;
        }
    }
}
