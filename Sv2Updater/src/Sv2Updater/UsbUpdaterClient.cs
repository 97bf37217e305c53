/*
 * Talks to one SV2 device over USB HID, using text commands that each travel in a 64-byte report
 * and are matched to their reply by a process-wide sequence number. The constructor queries the
 * device and its paired remote unit for serial, version, product and hardware version. From those
 * it picks the fitting package for each and sets their statuses. StartUpdateProcess then chooses
 * the packages to apply, copies their files onto the device's storage drive, starts the update and
 * polls it. Every step is reported through the progress delegate as text prefixed by a serial
 * number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading;
using Matrox;
using UsbHid.USB.Classes;

namespace Sv2Updater
{
    public static class UsbUpdaterCommon
    {
        /// <summary>
        /// Size of every report, request and reply: a report id byte, then the text padded with zeros.
        /// </summary>
        public const int ReportSize = 64;

        public enum UsbUpdaterResultCode
        {
            GOOD,
            ERROR,
            TIMEOUT,
            NO_DEVICE
        }
    }

    /// <summary>
    /// Client of an SV2 device's USB service. Each request is one text command in one report,
    /// "&lt;sequence&gt; &lt;command&gt;", answered by one report "&lt;sequence&gt; OK [value]" or
    /// "&lt;sequence&gt; ERR [reason]". The remote unit paired with the device is reached through it.
    /// </summary>
    public class UsbUpdaterClient
    {
        /// <summary>Logs every command and reply when set (/ex).</summary>
        public static bool extraLogging = false;

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(UsbUpdaterClient));
        /// <summary>
        /// Shared by every client and incremented atomically, so request numbers stay distinct
        /// across devices and threads. Command relies on this to tell its own reply from leftovers.
        /// </summary>
        private static int sequence;

        private readonly string sourceFolder;
        private readonly List<MatroxSv2FirmwareComponents.UpdatePackageContents> packages;
        private readonly MatroxSv2FirmwareComponents.UpdateDelegate progress;
        private readonly ResourceManager resources;
        private readonly bool updateAll;
        /// <summary>
        /// Serializes every request and reply pair on this client, because a reply is read right
        /// after its request and must not be taken by another call.
        /// </summary>
        private readonly object commandLock = new object();
        /// <summary>
        /// Opened by the first Command. It stays null while opening fails, so each later command
        /// tries to open it again.
        /// </summary>
        private HidDevice hidDevice;
        /// <summary>
        /// The package FindStatus chose for this device. It stays null unless a package fits both
        /// the product and the hardware version.
        /// </summary>
        private MatroxSv2FirmwareComponents.UpdatePackageContents package;
        private MatroxSv2FirmwareComponents.UpdatePackageContents remotePackage;

        public UsbUpdaterClient(string devicePath, string sourceFolder, List<MatroxSv2FirmwareComponents.UpdatePackageContents> packages,
            MatroxSv2FirmwareComponents.UpdateDelegate progress, ResourceManager resources, bool updateAll)
        {
            DevicePath = devicePath;
            this.sourceFolder = sourceFolder;
            this.packages = packages;
            this.progress = progress;
            this.resources = resources;
            this.updateAll = updateAll;

            // When INFO SERIAL gets no OK reply, the device path is used as the serial number, so
            // the row still has an identifier.
            SerialNumber = Query("INFO SERIAL") ?? devicePath;
            Version = Query("INFO VERSION");
            int serviceVersion;
            // A missing or non-numeric INFO USBSERVICE reply gives version 0.
            UsbServiceVersion = new ServiceVersion { CurrentVersion = int.TryParse(Query("INFO USBSERVICE"), out serviceVersion) ? serviceVersion : 0 };
            // SerialNumber and Version must be read first, because FindStatus matches components
            // against them.
            DeviceStatus = FindStatus("INFO", SerialNumber, Version, out package);

            RemoteSerialNumber = Query("REMOTE SERIAL");
            // A failed REMOTE SERIAL query is taken as no paired unit; remotePackage then stays
            // null and the remote is never updated.
            if (RemoteSerialNumber == null)
            {
                RemoteDeviceStatus = Status.NotFound;
            }
            else
            {
                RemoteVersion = Query("REMOTE VERSION");
                RemoteDeviceStatus = FindStatus("REMOTE", RemoteSerialNumber, RemoteVersion, out remotePackage);
            }
        }

        /// <summary>
        /// NotFound is set only for a remote unit without a serial, and Failed only by Fail.
        /// </summary>
        public enum Status
        {
            NotFound,
            NoPackage,
            UnsupportedHardware,
            RequiresUpdate,
            UpToDate,
            Failed
        }

        public string DevicePath { get; private set; }

        public string SerialNumber { get; private set; }

        public string Version { get; private set; }

        public Status DeviceStatus { get; private set; }

        public string RemoteSerialNumber { get; private set; }

        public string RemoteVersion { get; private set; }

        public Status RemoteDeviceStatus { get; private set; }

        public ServiceVersion UsbServiceVersion { get; private set; }

        public UsbUpdaterCommon.UsbUpdaterResultCode SetTimeTX(string time)
        {
            string reply;
            return Command("SETTIME TX " + time, 3000, out reply);
        }

        public UsbUpdaterCommon.UsbUpdaterResultCode SetTimeRX(string time)
        {
            string reply;
            return Command("SETTIME RX " + time, 3000, out reply);
        }

        /// <summary>
        /// The partition the device booted from, such as /dev/mmcblk0p1, or None while it reboots.
        /// </summary>
        public UsbUpdaterCommon.UsbUpdaterResultCode GetBootPath(out string bootPath)
        {
            return Command("BOOTPATH", 3000, out bootPath);
        }

        /// <summary>
        /// Reboots the device; with stopAfterReboot it comes back from the first partition and waits there.
        /// </summary>
        public UsbUpdaterCommon.UsbUpdaterResultCode Reboot(bool stopAfterReboot)
        {
            string reply;
            return Command(stopAfterReboot ? "REBOOT STOP" : "REBOOT", 3000, out reply);
        }

        /// <summary>
        /// Locks the device for this updater; an extended lock lasts across its reboots, and with
        /// bootFirstPartition it reboots to the first partition. Quiet leaves the row alone.
        /// </summary>
        public UsbUpdaterCommon.UsbUpdaterResultCode Lock(bool extendedLock, bool bootFirstPartition, bool quiet)
        {
            string reply;
            // Example: Lock(true, true, false) sends "LOCK EXTENDED BOOT1", and Lock(false, false,
            // quiet) sends plain "LOCK".
            UsbUpdaterCommon.UsbUpdaterResultCode result = Command("LOCK" + (extendedLock ? " EXTENDED" : string.Empty) + (bootFirstPartition ? " BOOT1" : string.Empty), 3000, out reply);
            if (!quiet)
            {
                // Percent 1 marks the start on success; -1 makes the row show a red bar and
                // status.
                Report(result == UsbUpdaterCommon.UsbUpdaterResultCode.GOOD ? 1 : -1, resources.GetString("StatusLocked"));
            }

            return result;
        }

        public UsbUpdaterCommon.UsbUpdaterResultCode Unlock()
        {
            string reply;
            return Command("UNLOCK", 3000, out reply);
        }

        /// <summary>
        /// Exposes the device's storage as a drive.
        /// </summary>
        public UsbUpdaterCommon.UsbUpdaterResultCode MountStorageDevice()
        {
            string reply;
            return Command("STORAGE MOUNT", 10000, out reply);
        }

        /// <summary>
        /// Exposes the device's storage, holding its log archives, as a drive.
        /// </summary>
        public UsbUpdaterCommon.UsbUpdaterResultCode MountDriveWithZipFiles()
        {
            // Sends the same command as MountStorageDevice, since the archives live on that
            // storage.
            return MountStorageDevice();
        }

        /// <summary>
        /// Has the device pack its logs into zip archives on its storage.
        /// </summary>
        public UsbUpdaterCommon.UsbUpdaterResultCode CreateLogZipFiles()
        {
            string reply;
            // Packing the logs can take long, so this waits up to 30 seconds for the reply.
            return Command("LOGS ZIP", 30000, out reply);
        }

        /// <summary>
        /// The drive of the device's storage, found by the volume name the device gives; null when not mounted.
        /// </summary>
        public DriveInfo FindStorageDrive()
        {
            string label;
            if (Command("STORAGE LABEL", 3000, out label) != UsbUpdaterCommon.UsbUpdaterResultCode.GOOD)
            {
                return null;
            }

            return DriveInfo.GetDrives().FirstOrDefault(drive => Path.GetFileName(drive.Name.TrimEnd(Path.DirectorySeparatorChar)) == label);
        }

        /// <summary>
        /// Validates the package, copies its files to the device's storage, starts the update on
        /// the device and follows it to the end, reporting progress by serial number.
        /// </summary>
        public void StartUpdateProcess()
        {
            // Each package's component list keeps only the components whose version the device
            // doesn't have; the complete list keeps them all.
            List<MatroxSv2FirmwareComponents.UpdatePackageContents> toApply = new List<MatroxSv2FirmwareComponents.UpdatePackageContents>();
            // With updateAll the device's package is applied even when its primary component
            // already matches.
            if (package != null && (DeviceStatus == Status.RequiresUpdate || updateAll))
            {
                toApply.Add(ForVersion(package, Version));
            }

            // The remote's package is added only when the remote needs an update and that package
            // file isn't already listed, so a package shared by both units is started once.
            if (remotePackage != null && RemoteDeviceStatus == Status.RequiresUpdate && !toApply.Any(p => p.FileName == remotePackage.FileName))
            {
                toApply.Add(ForVersion(remotePackage, RemoteVersion));
            }

            if (RemoteDeviceStatus == Status.RequiresUpdate)
            {
                // Prefixed with the remote's serial number, unlike Report, which always prefixes
                // this device's.
                progress(0, RemoteSerialNumber + ": ADDITEM");
            }

            // A quiet lock: its result isn't checked and the row's status is left as it is.
            Lock(false, false, true);
            MatroxSv2FirmwareComponents reader = new MatroxSv2FirmwareComponents();
            List<string> files = new List<string>();
            foreach (MatroxSv2FirmwareComponents.UpdatePackageContents contents in toApply)
            {
                long totalSize;
                if (!reader.ValidateComponents(sourceFolder, contents, Report))
                {
                    Fail(resources.GetString("StatusPackageInvalid"));
                    return;
                }

                // Only files not yet listed are added, so packages sharing a file copy it once, in
                // first-seen order.
                files.AddRange(MatroxSv2FirmwareComponents.GetRequiredFilesList(contents, sourceFolder, updateAll, out totalSize).Where(f => !files.Contains(f)));
            }

            DriveInfo drive = FindStorageDrive();
            // Both missing storage and an empty package list report the StatusNoStorage text and
            // stop.
            if (drive == null || toApply.Count == 0)
            {
                Fail(resources.GetString("StatusNoStorage"));
                return;
            }

            for (int index = 0; index < files.Count; index++)
            {
                // Copying spans 5 to 45 percent. Example: with 4 files, the steps report 5, 15, 25
                // and 35.
                Report(5 + (40 * index / files.Count), resources.GetString("StatusCopying") + " " + files[index]);
                try
                {
                    // The source path is plain concatenation, so sourceFolder must end with a
                    // separator. Existing files on the drive are overwritten.
                    File.Copy(sourceFolder + files[index], Path.Combine(drive.RootDirectory.FullName, files[index]), true);
                }
                catch (IOException e)
                {
                    Fail(resources.GetString("StatusCopyFailed") + " " + files[index] + ": " + e.Message);
                    return;
                }
            }

            string reply;
            // Example: packages a.pkg and b.pkg send "UPDATE START a.pkg b.pkg"; an ERR reason,
            // when there is one, is added to the failure text.
            if (Command("UPDATE START " + string.Join(" ", toApply.Select(p => p.FileName)), 10000, out reply) != UsbUpdaterCommon.UsbUpdaterResultCode.GOOD)
            {
                Fail(resources.GetString("StatusUpdateFailed") + " " + reply);
                return;
            }

            Report(50, resources.GetString("StatusUpdating"));
            FollowUpdate();
        }

        private static MatroxSv2FirmwareComponents.UpdatePackageContents ForVersion(MatroxSv2FirmwareComponents.UpdatePackageContents contents, string version)
        {
            MatroxSv2FirmwareComponents.UpdatePackageContents copy = MatroxSv2FirmwareComponents.Copy(contents);
            copy.FirmwareComponentList.RemoveAll(component => MatroxSv2FirmwareComponents.VersionMatch(component, version));
            return copy;
        }

        private void FollowUpdate()
        {
            // Polls every half second for at most 30 minutes. Status queries without an OK reply
            // are simply tried again on the next round.
            DateTime deadline = DateTime.UtcNow.AddMinutes(30);
            while (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(500);
                string reply;
                if (Command("UPDATE STATUS", 3000, out reply) != UsbUpdaterCommon.UsbUpdaterResultCode.GOOD)
                {
                    continue;
                }

                // "RUNNING <percent> <text>", "DONE <version> [<remote serial> <remote version>]" or "FAILED <text>".
                string[] words = reply.Split(new[] { ' ' }, 3);
                if (words[0] == "RUNNING" && words.Length == 3)
                {
                    // Device progress maps onto 50 to 100 percent; "RUNNING 40 text" reports 70.
                    Report(50 + (int.Parse(words[1], CultureInfo.InvariantCulture) / 2), words[2]);
                }
                else if (words[0] == "DONE")
                {
                    // Split again in full: "DONE <version> <serial> <version>" gives four words
                    // and reports both units, while two words report only this device.
                    string[] done = reply.Split(' ');
                    Finish(SerialNumber, done[1]);
                    DeviceStatus = Status.UpToDate;
                    if (done.Length == 4)
                    {
                        Finish(done[2], done[3]);
                        RemoteDeviceStatus = Status.UpToDate;
                    }

                    return;
                }
                else if (words[0] == "FAILED")
                {
                    // The reason that follows FAILED is appended to the localized message.
                    Fail(resources.GetString("StatusUpdateFailed") + " " + reply.Substring("FAILED".Length).Trim());
                    return;
                }
            }

            // Reached when 30 minutes pass without a DONE or FAILED reply.
            Fail(resources.GetString("StatusUpdateFailed"));
        }

        private void Finish(string serialNumber, string version)
        {
            // Two messages: the first carries the new version in a fixed UPDATED= form, the second
            // the localized status text.
            progress(100, serialNumber + ": UPDATED=" + version);
            progress(100, serialNumber + ": " + resources.GetString("UpdatedStatus"));
        }

        private void Fail(string text)
        {
            // Only this device's status changes, even when the remote unit was part of the update.
            DeviceStatus = Status.Failed;
            // -100 makes the row show a full red bar.
            Report(-100, text);
        }

        private void Report(int percentComplete, string text)
        {
            progress(percentComplete, SerialNumber + ": " + text);
        }

        /// <summary>
        /// Works out whether the device, or the remote unit, needs the verified package for its
        /// product and hardware version.
        /// </summary>
        private Status FindStatus(string source, string serialNumber, string version, out MatroxSv2FirmwareComponents.UpdatePackageContents found)
        {
            found = null;
            string product = Query(source + " PRODUCT");
            // Packages are filtered by the product identifier the unit reports. If the query
            // fails, the product is null and no package is found.
            List<MatroxSv2FirmwareComponents.UpdatePackageContents> forProduct = packages.Where(p => p.ProductIdentifierList.Contains(product)).ToList();
            if (forProduct.Count == 0)
            {
                return Status.NoPackage;
            }

            int hardwareVersion;
            // A missing or non-numeric hardware version parses as 0.
            int.TryParse(Query(source + " HWVERSION"), out hardwareVersion);
            // Takes the first package whose range holds the hardware version, where a maximum of 0
            // means no upper bound. Example: minimum 2, maximum 0 accepts 2 and above; minimum 2,
            // maximum 3 rejects 4.
            found = forProduct.FirstOrDefault(p => hardwareVersion >= p.MinimumHardwareVersion && (p.MaximumHardwareVersion == 0 || hardwareVersion <= p.MaximumHardwareVersion));
            if (found == null)
            {
                return Status.UnsupportedHardware;
            }

            MatroxSv2FirmwareComponents.ProductInformation productInformation = new MatroxSv2FirmwareComponents.ProductInformation
            {
                PcbNumber = Query(source + " PCB") ?? string.Empty,
                SubsysID = Query(source + " SUBSYS") ?? string.Empty,
                SerialNumber = serialNumber,
            };
            // Only components that list versions and target this unit's PCB, subsystem and serial
            // count. A Primary one is preferred; otherwise the first other match is used, since
            // OrderBy keeps ties in order.
            MatroxSv2FirmwareComponents.FirmwareComponent primary = found.FirmwareComponentList
                .Where(c => c.VersionList.Count > 0 && MatroxSv2FirmwareComponents.IsComponentTargetedMatch(c, productInformation))
                .OrderBy(c => c.ComponentImportance == MatroxSv2FirmwareComponents.Importance.Primary ? 0 : 1)
                .FirstOrDefault();
            // A package with no matching component counts as up to date.
            return primary == null || MatroxSv2FirmwareComponents.VersionMatch(primary, version) ? Status.UpToDate : Status.RequiresUpdate;
        }

        private string Query(string command)
        {
            string reply;
            // Every result other than GOOD, including ERR replies and timeouts, gives null.
            return Command(command, 3000, out reply) == UsbUpdaterCommon.UsbUpdaterResultCode.GOOD ? reply : null;
        }

        private UsbUpdaterCommon.UsbUpdaterResultCode Command(string command, int timeoutMilliseconds, out string reply)
        {
            reply = null;
            lock (commandLock)
            {
                if (hidDevice == null)
                {
                    // Opened under the lock, so concurrent first calls open the device only once.
                    hidDevice = HidDevice.Open(DevicePath);
                    if (hidDevice == null)
                    {
                        return UsbUpdaterCommon.UsbUpdaterResultCode.NO_DEVICE;
                    }
                }

                string number = Interlocked.Increment(ref sequence).ToString(CultureInfo.InvariantCulture);
                byte[] report = new byte[UsbUpdaterCommon.ReportSize];
                // Byte 0 stays 0 as the report id. The text starts at byte 1 and is limited to 63
                // characters, and the rest of the report stays zero.
                Encoding.UTF8.GetBytes(number + " " + command, 0, Math.Min(number.Length + 1 + command.Length, report.Length - 1), report, 1);
                if (!hidDevice.WriteReport(report))
                {
                    return UsbUpdaterCommon.UsbUpdaterResultCode.ERROR;
                }

                // Replies to earlier requests that timed out are passed over.
                while (hidDevice.ReadReport(report, timeoutMilliseconds))
                {
                    // Trailing zero padding is stripped, and the text is split into at most three
                    // parts: the sequence number, OK or ERR, and the rest as the reply.
                    string[] words = Encoding.UTF8.GetString(report, 1, report.Length - 1).TrimEnd('\0').Split(new[] { ' ' }, 3);
                    // Reports with another sequence number are skipped and reading goes on. Each
                    // read waits the full timeout again, so stale replies can stretch the total
                    // wait.
                    if (words[0] == number && words.Length > 1)
                    {
                        // An OK without a value gives an empty reply rather than null.
                        reply = words.Length > 2 ? words[2] : string.Empty;
                        if (extraLogging)
                        {
                            Log.Info(DevicePath + " " + command + " -> " + words[1] + " " + reply);
                            Console.WriteLine("[{0}] {1} -> {2} {3}", DevicePath, command, words[1], reply);
                        }

                        return words[1] == "OK" ? UsbUpdaterCommon.UsbUpdaterResultCode.GOOD : UsbUpdaterCommon.UsbUpdaterResultCode.ERROR;
                    }
                }

                // Reached when a read times out before the matching reply arrives.
                return UsbUpdaterCommon.UsbUpdaterResultCode.TIMEOUT;
            }
        }

        public class ServiceVersion
        {
            public int CurrentVersion { get; internal set; }
        }
    }
}
