/*
 * Reads firmware update packages from the executable's folder, keeps only those whose signature
 * verifies, finds USB HID devices and probes each on its own thread, showing every device as a row
 * in the device list panel. The detection threads share a counter guarded by a reader-writer lock,
 * and the last one to finish enables the Update button (or relabels it Close) and may show Get
 * Logs. Update hands off to a background worker. The worker first reboots any selected device not
 * booted from /dev/mmcblk0p1, polls until every device reports a /dev/ boot path, then mounts
 * storage and runs one update thread per device. Command-line switches can preselect all
 * components, start the update unattended and exit, or turn on extra logging. Get Logs locks
 * devices, has them build zip archives, copies those next to the executable and reboots the
 * devices.
 */
using Matrox;
using System;
using System.Drawing;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.Resources;
using System.Collections.Generic;
// for DeviceDiscovery:
using System.IO;
using UsbHid.USB;
using UsbHid.USB.Classes;
using System.Globalization;
using System.Linq;
using System.Text;


namespace Sv2Updater
{
    /// <summary>
    /// Device rows are the children of flowLayoutPanelDeviceList, and every loop over them casts
    /// each child to DeviceProgressIndicatorControl, so no other control type may be added to that
    /// panel.
    /// </summary>
    public class FormUpdaterOverUSB : Form
    {
        /// <summary>
        /// Set once in the constructor; supplies the window title, column headings, status strings
        /// and message box texts.
        /// </summary>
        public ResourceManager Resources { get; private set; }

        /// <summary>
        /// Directory of the executable including its trailing separator, so a file name can be
        /// appended directly: "C:\Tools\Updater.exe" gives "C:\Tools\".
        /// </summary>
        private string sourceFolder;
        /// <summary>
        /// After Load this holds only packages whose signature verified; the same list is handed to
        /// every client.
        /// </summary>
        private List<Matrox.MatroxSv2FirmwareComponents.UpdatePackageContents> fileContentsList;
        private ProgressTracker progressTracker;

        /// <summary>
        /// Number of DeviceLocated calls still running; changed only under the write lock and
        /// polled under the read lock by StartUpdateAutomatically.
        /// </summary>
        private volatile int detectionThreadCount = 0;
        private ReaderWriterLockSlim detectionThreadCountLocker = new ReaderWriterLockSlim();
        /// <summary>
        /// True from the Update click until the worker finishes updating; while true, closing the
        /// window asks for confirmation.
        /// </summary>
        private volatile bool updateInProgress = false;
        /// <summary>
        /// Set by a "/u=a..." argument and passed to each client.
        /// </summary>
        private bool updateAllSelectedComponents = false;
        /// <summary>
        /// Set by a "/g" argument; makes the form click Update by itself and quit when the worker
        /// ends.
        /// </summary>
        private bool automaticallyStartUpdate = false;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelSerialNumberColumn;
        private System.Windows.Forms.Label labelVersionColumn;
        private System.Windows.Forms.Label labelStatusColumn;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelDeviceList;
        private System.Windows.Forms.Button buttonUpdate;
        private System.ComponentModel.BackgroundWorker backgroundWorkerUpdateFirmware;
        private System.Windows.Forms.Button buttonGetLogs;

        public FormUpdaterOverUSB()
        {
            // Resources must be loaded first because the icon and the static row captions below
            // come from it.
            Resources = UpdaterResources.GetResources();
            Icon = ((System.Drawing.Icon)(Resources.GetObject("MainIcon", System.Globalization.CultureInfo.CurrentUICulture)));
            // These captions are static and shared by every row, so they are set before any row is
            // created in Load or by the detection threads.
            DeviceProgressIndicatorControl.LabelSerialNumber = Resources.GetString("LabelSerialNumber");
            DeviceProgressIndicatorControl.LabelAddress = Resources.GetString("LabelAddress");
            DeviceProgressIndicatorControl.LabelVersion = Resources.GetString("LabelVersion");

            // The designer sets placeholder texts, which the lines after it overwrite with
            // localized strings.
            InitializeComponent();

            this.Text = Resources.GetString("UpdaterOverUSBTitle");
            buttonUpdate.Text = Resources.GetString("Update");
            labelSerialNumberColumn.Text = Resources.GetString("SerialNumber");
            labelVersionColumn.Text = Resources.GetString("Version");
            labelStatusColumn.Text = Resources.GetString("Status");
            buttonGetLogs.Text = Resources.GetString("ButtonGetLogs");
        }

        private void FormUpdaterOverUSB_Load(object sender, EventArgs e)
        {
            // Created here rather than in the constructor because it needs the panel that
            // InitializeComponent builds.
            progressTracker = new ProgressTracker(null, flowLayoutPanelDeviceList);

            // Cuts the path just after its last separator, keeping the separator.
            sourceFolder = Application.ExecutablePath.Substring(0, Application.ExecutablePath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            Matrox.MatroxSv2FirmwareComponents fileReader = new Matrox.MatroxSv2FirmwareComponents();
            fileContentsList = fileReader.ReadContentsFile(sourceFolder);
            SignatureValidator validator = new SignatureValidator();

            // Ensures that at most one version number is appended to the title.
            bool versionNumbered = false;
            string[] args = Environment.GetCommandLineArgs();
            // Starts at 1 because element 0 is the program path. Keys are lowercased, so "/G"
            // works like "/g". An argument containing '=' only ever reaches the "/u" test, so
            // "/g=x" or "/ex=x" is ignored.
            for (int i = 1; i < args.Length; i++)
            {
                string[] argValue = args[i].Split('=');
                string key = argValue[0].ToLower();
                if (argValue.Length > 1)
                {
                    if (key.StartsWith("/u") && argValue[1].ToLower().StartsWith("a"))
                    {
                        updateAllSelectedComponents = true;
                    }
                }
                else if (key.StartsWith("/g"))
                {
                    automaticallyStartUpdate = true;
                }
                else if (key.StartsWith("/ex"))
                {
                    UsbUpdaterClient.extraLogging = true;
                }
            }
            // Runs backwards so RemoveAt does not shift entries not yet visited; removing index 3
            // leaves 0 to 2 where they were. The title gets the version of the highest-index
            // verified package that has a non-blank DevicePath.
            for (int index = fileContentsList.Count - 1; index >= 0; index--)
            {
                if (validator.VerifySignature(fileContentsList[index].FileName))
                {
                    if (!versionNumbered && !string.IsNullOrWhiteSpace(fileContentsList[index].DevicePath))
                    {
                        this.Text += " " + fileContentsList[index].Version;
                        versionNumbered = true;
                    }
                }
                else
                {
                    fileContentsList.RemoveAt(index);
                }
            }

            // With no verified package, no device is probed and the Update button stays disabled.
            if (fileContentsList.Count > 0)
            {
                // The loop below reads the device count and path list this call leaves in
                // DeviceDiscovery.
                DeviceDiscovery.FindHidDevices(6378, 29);
                if (DeviceDiscovery.numberOfDevicesFound > 0)
                {
                    for (int index = 0; index < DeviceDiscovery.numberOfDevicesFound; index++)
                    {
                        // The for-loop variable is a single variable shared by all iterations, so
                        // each lambda takes its own copy; otherwise a thread could read an index
                        // that has already advanced.
                        int indexCopy = index;
                        // Each device path is probed on its own thread, so one slow device does
                        // not hold up the others or the UI thread.
                        Thread locateThread = new Thread(() => DeviceLocated(DeviceDiscovery.listOfDevicePathNames[indexCopy]));
                        locateThread.Start();
                        Thread.Sleep(100); // delay required here!
                    }
                }
            }
            if (automaticallyStartUpdate)
            {
                // Runs on its own thread so Load can return and the form can paint while detection
                // is still going on.
                Thread startUpdateThread = new Thread(() => StartUpdateAutomatically());
                startUpdateThread.Start();
            }
        }

        /// <summary>
        /// Polls every 200 ms until no detection thread is running, then until Update is enabled,
        /// then waits 500 ms more and raises the click on the UI thread. If no row is selected by
        /// then, the click ends the process.
        /// </summary>
        private void StartUpdateAutomatically()
        {
            bool waitingForDeviceLocatorThreads = true;
            while (waitingForDeviceLocatorThreads)
            {
                Thread.Sleep(200);
                detectionThreadCountLocker.EnterReadLock();
                waitingForDeviceLocatorThreads = detectionThreadCount > 0;
                detectionThreadCountLocker.ExitReadLock();
            }
            // With no verified package or no device, nothing enables Update; the click below then
            // ends the run as Close does.
            while (!buttonUpdate.Enabled && fileContentsList.Count > 0 && DeviceDiscovery.numberOfDevicesFound > 0)
            {
                Thread.Sleep(200);
            }
            Thread.Sleep(500);
            // Invoke runs the handler on the UI thread, which owns the buttons, and blocks this
            // thread until the handler returns.
            Invoke(new MethodInvoker(() => this.buttonUpdate_Click(this, new EventArgs())));
        }

        /// <summary>
        /// For each selected row, a thread either clears the selection (updateUI true) or unlocks
        /// the device. The wait loop ends once no thread is alive or after 3000 passes of at least
        /// 10 ms, about 30 s at least, and then returns even if threads are still running.
        /// </summary>
        private void ReleaseAllDevices(bool updateUI = false)
        {
            List<Thread> releaseThreadList = new List<Thread>();
            foreach (DeviceProgressIndicatorControl control in flowLayoutPanelDeviceList.Controls)
            {
                if (control.IsSelected)
                {
                    Thread releaseThread = updateUI
                        ? new Thread(() => control.IsSelected = false)
                        : new Thread(() => control.Device.Unlock());
                    releaseThread.Start();
                    releaseThreadList.Add(releaseThread);
                    // Starts are staggered by 10 ms per selected row.
                    Thread.Sleep(10);
                }
            }
            bool allCompleated = false;
            int dieCounter = 3000;
            while (!allCompleated && dieCounter-- > 0)
            {
                allCompleated = true;
                foreach (Thread checkThread in releaseThreadList)
                {
                    if (checkThread.IsAlive)
                    {
                        allCompleated = false;
                        break;
                    }
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Cancel in the confirmation box keeps the window open and skips releasing devices.
        /// Otherwise selected devices are unlocked before the base handler runs.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            bool callBaseMethod = true;
            if (updateInProgress && MessageBox.Show(Resources.GetString("WarnCloseDuringUpdate"), string.Empty, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
            {
                e.Cancel = true;
                callBaseMethod = false;
            }
            if (callBaseMethod)
            {
                ReleaseAllDevices();
                base.OnFormClosing(e);
                try // if Close had been clicked from UI
                {
                    // Ends the process even while detection or update threads are still running.
                    Environment.Exit(0);
                }
                catch
                {
                    // if called from command line
                }
            }
        }

        // This routine will be called for each HID device found.
        void DeviceLocated(string devicePath)
        {
            // Incremented when the thread starts and decremented only after every row for this
            // client has been filled in.
            detectionThreadCountLocker.EnterWriteLock();
            detectionThreadCount++;
            detectionThreadCountLocker.ExitWriteLock();

            // The client receives ProgressReport as its progress callback, which is how its
            // messages reach the rows and the log files.
            UsbUpdaterClient client = new UsbUpdaterClient(devicePath, sourceFolder, fileContentsList, ProgressReport, Resources, updateAllSelectedComponents);
            // Rows are keyed by serial number; the tracker is given the client so each row can
            // reach its device.
            progressTracker.SetDevice(client.SerialNumber, client);
            progressTracker.SetVersion(client.SerialNumber, client.Version);
            // RequiresUpdate preselects the row and shows 100 with the update-required text;
            // UpToDate shows 100 with the updated text; any other status shows -100 and the enum
            // name.
            switch (client.DeviceStatus)
            {
                case UsbUpdaterClient.Status.RequiresUpdate:
                    progressTracker.SelectItem(client.SerialNumber, true);
                    progressTracker.UpdateItem(client.SerialNumber, 100, Resources.GetString("UpdateRequiredStatus"));
                    break;
                case UsbUpdaterClient.Status.UpToDate:
                    progressTracker.UpdateItem(client.SerialNumber, 100, Resources.GetString("UpdatedStatus"));
                    break;
                default:
                    progressTracker.UpdateItem(client.SerialNumber, -100, client.DeviceStatus.ToString());
                    break;
            }
            // A remote device reached through the same client gets its own row, keyed by
            // RemoteSerialNumber but holding the same client object.
            if (client.RemoteDeviceStatus != UsbUpdaterClient.Status.NotFound)
            {
                progressTracker.SetDevice(client.RemoteSerialNumber, client);
                progressTracker.SetVersion(client.RemoteSerialNumber, client.RemoteVersion);
                switch (client.RemoteDeviceStatus)
                {
                    case UsbUpdaterClient.Status.RequiresUpdate:
                        progressTracker.SelectItem(client.SerialNumber, true);
                        progressTracker.UpdateItem(client.RemoteSerialNumber, 100, Resources.GetString("UpdateRequiredStatus"));
                        break;
                    case UsbUpdaterClient.Status.UpToDate:
                        progressTracker.UpdateItem(client.RemoteSerialNumber, 100, Resources.GetString("UpdatedStatus"));
                        break;
                    default:
                        progressTracker.UpdateItem(client.RemoteSerialNumber, -100, client.RemoteDeviceStatus.ToString());
                        break;
                }
            }

            // The decrement and the read happen inside one lock, so the value tested below is the
            // one this thread's own decrement produced.
            detectionThreadCountLocker.EnterWriteLock();
            detectionThreadCount--;
            int localCounter = detectionThreadCount;
            detectionThreadCountLocker.ExitWriteLock();

            // This block runs on a detection thread, so every button change is marshalled to the
            // UI thread through Invoke.
            if (localCounter == 0) // last thread
            {
                bool updateButtonText = false;
                foreach (DeviceProgressIndicatorControl control in flowLayoutPanelDeviceList.Controls)
                {
                    if (control.IsSelected)
                    {
                        updateButtonText = true;
                        break;
                    }
                }
                // Get Logs is enabled and shown only if every row's device reports
                // UsbServiceVersion.CurrentVersion of 1 or more; a single older device keeps it
                // hidden.
                bool allCanGetLogs = true;
                foreach (DeviceProgressIndicatorControl control in flowLayoutPanelDeviceList.Controls)
                {
                    if (control.Device.UsbServiceVersion.CurrentVersion < 1)
                    {
                        allCanGetLogs = false;
                        break;
                    }
                }
                if (allCanGetLogs)
                {
                    this.Invoke(new MethodInvoker(() => SetControlEnabled(buttonGetLogs, true)));
                    this.Invoke(new MethodInvoker(() => SetControlVisible(buttonGetLogs, true)));
                }
                // With nothing selected, the button becomes Close, and clicking it exits through
                // buttonUpdate_Click.
                if (!updateButtonText) // no items checked for update
                {
                    this.Invoke(new MethodInvoker(() => SetControlText(buttonUpdate, Resources.GetString("Close"))));
                }
                this.Invoke(new MethodInvoker(() => SetControlEnabled(buttonUpdate, true)));
            }
        }

        /// <summary>
        /// Both buttons are disabled and updateInProgress is set before RunWorkerAsync, so a second
        /// click cannot start the worker while it is busy. With no row selected, the click ends the
        /// process.
        /// </summary>
        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            bool proceedWithUpdate = false;
            foreach (DeviceProgressIndicatorControl control in flowLayoutPanelDeviceList.Controls)
            {
                if (control.IsSelected)
                {
                    proceedWithUpdate = true;
                    break;
                }
            }
            if (proceedWithUpdate)
            {
                buttonUpdate.Enabled = false;
                buttonGetLogs.Enabled = false;
                updateInProgress = true;
                backgroundWorkerUpdateFirmware.RunWorkerAsync();
            }
            else
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Runs on the worker thread and moves through three stages: reboot onto the expected boot
        /// path where needed, wait for every device to report a boot path, then mount storage and
        /// update all selected devices in parallel.
        /// </summary>
        private void backgroundWorkerUpdateFirmware_DoWork(object sender, DoWorkEventArgs e)
        {
            // Takes the selection once, so later selection changes do not alter which devices this
            // run handles.
            List<DeviceProgressIndicatorControl> selectedDevices = new List<DeviceProgressIndicatorControl>();
            foreach (DeviceProgressIndicatorControl control in flowLayoutPanelDeviceList.Controls)
            {
                if (control.IsSelected)
                {
                    selectedDevices.Add(control);
                }
            }
            // When the update command is sent, the client boots a different software (different mtd).
            bool haveSentUpdateCommand = false;
            foreach (DeviceProgressIndicatorControl selectedDevice in selectedDevices)
            {
                progressTracker.UpdateItem(selectedDevice.Device.SerialNumber, 1);
                // Sends the PC's local time in "yyyy-MM-dd H:mm:ss" form, with the hour not
                // zero-padded.
                selectedDevice.Device.SetTimeTX(DateTime.Now.ToString("yyyy-MM-dd H:mm:ss"));
                // The remote side's clock is set only when that remote device itself needs an
                // update.
                if (selectedDevice.Device.RemoteDeviceStatus == UsbUpdaterClient.Status.RequiresUpdate)
                {
                    selectedDevice.Device.SetTimeRX(DateTime.Now.ToString("yyyy-MM-dd H:mm:ss"));
                }
                string mtdDevice = null;
                // The result code is ignored here; an empty or blank path is treated like any path
                // other than /dev/mmcblk0p1 and causes a reboot.
                selectedDevice.Device.GetBootPath(out mtdDevice);
                bool requiredReboot = false;
                if (string.IsNullOrWhiteSpace(mtdDevice))
                {
                    requiredReboot = true;
                }
                else
                {
                    requiredReboot = mtdDevice != "/dev/mmcblk0p1";
                }
                if (requiredReboot)
                {
                    // it's running from the other device: reboot it to device 1.
                    selectedDevice.Device.Reboot(/*stopAfterReboot: */true);
                    haveSentUpdateCommand = true;
                }
            }
            // Wait the amount of time for a reboot. There should be a check for connectivity of the device, or some other watchdog handler.
            bool okToProgress = false;
            if (haveSentUpdateCommand)
            {
                // A fixed 10 s pause for the reboot. After it, rounds repeat back to back with no
                // pause and no limit. A round restarts as soon as a device fails the query,
                // returns a blank path, or returns a path not starting with "/dev/". It completes
                // only when all devices give a /dev/ path, and okToProgress stays true only if all
                // are /dev/mmcblk0p1.
                Thread.Sleep(10000);
                // now check all devices, we expect booted to /dev/mmcblk0p1.
                bool haveSeenRequiredState = false;
                while (!haveSeenRequiredState)
                {
                    haveSeenRequiredState = true;
                    okToProgress = true;
                    foreach (DeviceProgressIndicatorControl selectedDevice in selectedDevices)
                    {
                        string mtdDevice=null;
                        UsbUpdaterCommon.UsbUpdaterResultCode commandResult = selectedDevice.Device.GetBootPath(out mtdDevice);
                        if (commandResult == UsbUpdaterCommon.UsbUpdaterResultCode.GOOD && !string.IsNullOrWhiteSpace(mtdDevice))
                        {
                            if (mtdDevice.StartsWith("/dev/"))
                            {
                                if (mtdDevice != "/dev/mmcblk0p1")
                                {
                                    okToProgress = false;
                                }  
                            }
                            else // e.g. None
                            {
                                haveSeenRequiredState = false;
                                break;
                            }
                        }
                        else
                        {
                            haveSeenRequiredState = false;
                            break;
                        }

                    }
                }
            }
            else
            {
                // No reboot was sent, so every device already reported /dev/mmcblk0p1.
                okToProgress = true;
            }
            // If any device came up on a different /dev/ path, this block is skipped: nothing is
            // updated, the buttons stay disabled and updateInProgress stays true.
            if (okToProgress)
            {
                foreach (DeviceProgressIndicatorControl selectedDevice in selectedDevices)
                {
                    // Shows 5% while each device's storage is mounted, one device after another,
                    // before any update thread starts.
                    progressTracker.UpdateItem(selectedDevice.Device.SerialNumber, 5);
                    selectedDevice.Device.MountStorageDevice();
                }
                List<Thread> threadList = new List<Thread>();
                foreach (DeviceProgressIndicatorControl control in selectedDevices)
                {
                    control.ProgressIndicator.PercentComplete = 0;
                    // Since C# 5 the foreach variable is new on each iteration, so each lambda
                    // updates its own device.
                    Thread updateThread = new Thread(() => control.Device.StartUpdateProcess());
                    updateThread.Start();
                    threadList.Add(updateThread);
                    Thread.Sleep(100); // delay required here!
                }
                bool stillWaiting = false;
                // stillWaiting becomes true only when a pass finds no update thread alive; a pass
                // runs once a second.
                while (!stillWaiting)
                {
                    Thread.Sleep(1000);
                    stillWaiting = true;
                    foreach (Thread updateThread in threadList)
                    {
                        if (updateThread.IsAlive)
                        {
                            stillWaiting = false;
                            break;
                        }
                    }
                }
                foreach (DeviceProgressIndicatorControl control in selectedDevices)
                {
                    control.IsSelected = false;
                }
                // After an update the button only offers Close.
                this.Invoke(new MethodInvoker(() => SetControlText(buttonUpdate, Resources.GetString("Close"))));
                this.Invoke(new MethodInvoker(() => SetControlEnabled(buttonUpdate, true)));
                updateInProgress = false;
            }
            // In unattended mode the application quits when the worker ends, whether or not the
            // update stage ran.
            if (automaticallyStartUpdate)
            {
                Application.Exit();
            }
        }

        // to be called within ProgressIndicatorClient.ProgressBarReport
        void ProgressReport(int percentComplete, string message)
        {
            // Expects "serial: text", a colon plus one more character before the text; "1234:
            // ADDITEM" gives serial "1234" and text "ADDITEM".
            int separatorIndex = message.IndexOf(':');
            string serialNumber = message.Substring(0, separatorIndex);
            string messageText = message.Substring(separatorIndex + 2);
            // ADDITEM adds a row, and "UPDATED=v" sets the row's version. Both clear the text, so
            // neither is logged or shown as status.
            if (messageText == "ADDITEM")
            {
                progressTracker.AddItem(serialNumber);
                messageText = null;
            }
            else if (messageText.StartsWith("UPDATED="))
            {
                // Takes the part after the first '='; "UPDATED=2.1" gives "2.1", and anything
                // after a second '=' is dropped.
                string updatedVersion = messageText.Split('=')[1];
                progressTracker.SetVersion(serialNumber, updatedVersion);
                messageText = null;
            }
             if (!string.IsNullOrWhiteSpace(messageText))
             {
                 // NOT a hack: message should be conveyed from the FormUpdaterOverUSB to ProgressIndicatorControl.
                 string sendMessage = message + ((percentComplete >= 0) ? "  (" + percentComplete.ToString() + "%)" : "");
                 try
                 {
                     Console.WriteLine(sendMessage);
                     // The relative name makes the log go to the current working directory, one
                     // file per serial number; any failure to write it is swallowed.
                     StreamWriter sw = File.AppendText(serialNumber + ".log");
                     sw.WriteLine(DateTime.Now + ": " + messageText);
                     sw.Close();
                 }
                 catch (Exception)
                 {
                 }
             }
            // Runs for every message, including the two control messages, which pass a null status
            // text.
            progressTracker.UpdateItem(serialNumber, percentComplete, messageText);
        }

        /// <summary>
        /// These three setters are Invoke targets, so background threads can change Text, Enabled
        /// and Visible on the UI thread.
        /// </summary>
        private void SetControlText(Control control, string text)
        {
            control.Text = text;
        }

        private void SetControlEnabled(Control control, bool enabled)
        {
            control.Enabled = enabled;
        }

        private void SetControlVisible(Control control, bool visible)
        {
            control.Visible = visible;
        }

        /// <summary>
        /// Both buttons stay disabled until GetDeviceLogs re-enables them through Invoke at its
        /// end.
        /// </summary>
        private void buttonGetLogs_Click(object sender, EventArgs e)
        {
            buttonUpdate.Enabled = false;
            buttonGetLogs.Enabled = false;
            Thread getLogsThread = new Thread(() => GetDeviceLogs());
            getLogsThread.Start();

        }

        /// <summary>
        /// Locks the unselected devices and asks every device to build zip archives. It reboots
        /// them with a stop after reboot, then polls the boot path in the same way as the update
        /// worker. When all devices are on /dev/mmcblk0p1, it mounts their drives, copies the
        /// top-level zip files beside the executable, reboots them normally, waits 45 s and unlocks
        /// the devices it locked.
        /// </summary>
        void GetDeviceLogs()
        {
            List<DeviceProgressIndicatorControl> deviceList = new List<DeviceProgressIndicatorControl>();
            foreach (DeviceProgressIndicatorControl control in flowLayoutPanelDeviceList.Controls)
            {
                if (control.Device.SerialNumber == control.Identifier) // control can have already failed-over version number, if previously updated
                {
                    deviceList.Add(control);
                }
            }
            // collect from boot 1
            foreach (DeviceProgressIndicatorControl control in deviceList)
            {
                // Only unselected rows are locked here, and the unlock at the end covers the same
                // unselected rows.
                if (!control.IsSelected)
                {
                    control.Device.Lock(true, true, true); // set 'extended-lock' to boot 1; will remain in locked mode until restarted -- don't try to control the progress indicator on this round
                }
            }
            foreach (DeviceProgressIndicatorControl control in deviceList) // can use Device, not Control, here
            {
                control.Device.CreateLogZipFiles();
            }
            foreach (DeviceProgressIndicatorControl control in deviceList) // can use Device, not Control, here
            {
                control.Device.Reboot(/*stopAfterReboot: */true);
            }
            // A fixed 10 s wait before the boot-path polling, which has no pause between rounds
            // and no limit.
            Thread.Sleep(10000);
            
            bool haveSeenRequiredState = false;
            bool okToProgress = false;
            while (!haveSeenRequiredState)
            {
                haveSeenRequiredState = true;
                okToProgress = true;
                foreach (DeviceProgressIndicatorControl control in deviceList)
                {
                    string mtdDevice = null;
                    if (control.Device.GetBootPath(out mtdDevice) == UsbUpdaterCommon.UsbUpdaterResultCode.GOOD && !string.IsNullOrWhiteSpace(mtdDevice))
                    {
                        if (mtdDevice.StartsWith("/dev/"))
                        {
                            if (mtdDevice != "/dev/mmcblk0p1")
                            {
                                okToProgress = false;
                            }
                        }
                        else // e.g. None
                        {
                            haveSeenRequiredState = false;
                            break;
                        }
                    }
                    else
                    {
                        haveSeenRequiredState = false;
                        break;
                    }
                }
            }
            // Starts and ends each name with "\n"; a.zip and b.zip give "\na.zip\nb.zip\n", which
            // replaces %files% in the message.
            string fileNames = "\n";
            bool foundAnyFiles = false;
            if (okToProgress)
            {
                foreach (DeviceProgressIndicatorControl control in deviceList)
                {
                    control.Device.MountDriveWithZipFiles();
                }
                foreach (DeviceProgressIndicatorControl control in deviceList)
                {
                    // Only *.zip files in the root of the device's storage drive are collected;
                    // subfolders are not searched.
                    string[] zipFiles = System.IO.Directory.GetFiles(control.Device.FindStorageDrive().RootDirectory.ToString(), @"*.zip");
                    if (zipFiles.Length > 0)
                    {
                        foundAnyFiles = true;
                        foreach (string filePath in zipFiles)
                        {
                            string fileName = filePath.Substring(filePath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                            fileNames += fileName + "\n";
                            // An archive of the same name already in sourceFolder, such as one
                            // from an earlier Get Logs, is replaced.
                            File.Copy(filePath, sourceFolder + fileName, true);
                        }
                    }
                }
                // If okToProgress is false, this whole block is skipped: nothing is copied,
                // devices are neither rebooted again nor unlocked, and the failure message is
                // shown.
                foreach (DeviceProgressIndicatorControl control in deviceList)
                {
                    // Unlike the earlier reboots, this one passes stopAfterReboot false, and a
                    // fixed 45 s pause follows before the unlock.
                    control.Device.Reboot(/*stopAfterReboot: */false);
                }
                // Wait the amount of time for a reboot.
                Thread.Sleep(45000);
                
                // release 'extended-lock' from boot 1
                foreach (DeviceProgressIndicatorControl control in deviceList)
                {
                    if (!control.IsSelected)
                    {
                        control.Device.Unlock();
                    }
                }
            }

            if (foundAnyFiles)
            {
                this.Invoke(new MethodInvoker(() => MessageBox.Show(Resources.GetString("MessageGetLogsComplete").Replace("%files%", fileNames), 
                        string.Empty,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information)));
            }
            else
            {
                this.Invoke(new MethodInvoker(() => MessageBox.Show(Resources.GetString("MessageGetLogsFailed"),
                        string.Empty,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error)));
            }
            // Both buttons are re-enabled whatever the outcome, including after the failure
            // message.
            this.Invoke(new MethodInvoker(() => SetControlEnabled(buttonGetLogs, true)));
            this.Invoke(new MethodInvoker(() => SetControlEnabled(buttonUpdate, true)));
        }

        /// <summary>
        /// Disposes the designer container only when it exists and only when called from Dispose
        /// rather than from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both buttons start disabled and Get Logs starts hidden; the last detection thread turns
        /// them on. The minimum and maximum sizes fix the width at 507 and allow a height from 200
        /// to 4096. The Load handler that starts detection is attached here.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelSerialNumberColumn = new System.Windows.Forms.Label();
            this.labelVersionColumn = new System.Windows.Forms.Label();
            this.labelStatusColumn = new System.Windows.Forms.Label();
            this.flowLayoutPanelDeviceList = new System.Windows.Forms.FlowLayoutPanel();
            this.buttonUpdate = new System.Windows.Forms.Button();
            this.backgroundWorkerUpdateFirmware = new System.ComponentModel.BackgroundWorker();
            this.buttonGetLogs = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelSerialNumberColumn
            // 
            this.labelSerialNumberColumn.AutoSize = true;
            this.labelSerialNumberColumn.Location = new System.Drawing.Point(24, 9);
            this.labelSerialNumberColumn.Name = "labelSerialNumberColumn";
            this.labelSerialNumberColumn.Size = new System.Drawing.Size(92, 13);
            this.labelSerialNumberColumn.TabIndex = 22;
            this.labelSerialNumberColumn.Text = "labelSerialNumber";
            // 
            // labelVersionColumn
            // 
            this.labelVersionColumn.AutoSize = true;
            this.labelVersionColumn.Location = new System.Drawing.Point(149, 9);
            this.labelVersionColumn.Name = "labelVersionColumn";
            this.labelVersionColumn.Size = new System.Drawing.Size(64, 13);
            this.labelVersionColumn.TabIndex = 21;
            this.labelVersionColumn.Text = "labelVersion";
            // 
            // labelStatusColumn
            // 
            this.labelStatusColumn.AutoSize = true;
            this.labelStatusColumn.Location = new System.Drawing.Point(333, 9);
            this.labelStatusColumn.Name = "labelStatusColumn";
            this.labelStatusColumn.Size = new System.Drawing.Size(59, 13);
            this.labelStatusColumn.TabIndex = 20;
            this.labelStatusColumn.Text = "labelStatus";
            // 
            // flowLayoutPanelDeviceList
            // 
            this.flowLayoutPanelDeviceList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)));
            this.flowLayoutPanelDeviceList.AutoScroll = true;
            this.flowLayoutPanelDeviceList.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.flowLayoutPanelDeviceList.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanelDeviceList.Location = new System.Drawing.Point(13, 22);
            this.flowLayoutPanelDeviceList.Name = "flowLayoutPanelDeviceList";
            this.flowLayoutPanelDeviceList.Size = new System.Drawing.Size(466, 341);
            this.flowLayoutPanelDeviceList.TabIndex = 19;
            this.flowLayoutPanelDeviceList.WrapContents = false;
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonUpdate.Enabled = false;
            this.buttonUpdate.Location = new System.Drawing.Point(374, 375);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(105, 22);
            this.buttonUpdate.TabIndex = 23;
            this.buttonUpdate.Text = "ButtonUpdate";
            this.buttonUpdate.UseVisualStyleBackColor = true;
            this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            // 
            // backgroundWorkerUpdateFirmware
            // 
            this.backgroundWorkerUpdateFirmware.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerUpdateFirmware_DoWork);
            // 
            // buttonGetLogs
            // 
            this.buttonGetLogs.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonGetLogs.Enabled = false;
            this.buttonGetLogs.Location = new System.Drawing.Point(13, 375);
            this.buttonGetLogs.Name = "buttonGetLogs";
            this.buttonGetLogs.Size = new System.Drawing.Size(105, 22);
            this.buttonGetLogs.TabIndex = 24;
            this.buttonGetLogs.Text = "ButtonGetLogs";
            this.buttonGetLogs.UseVisualStyleBackColor = true;
            this.buttonGetLogs.Visible = false;
            this.buttonGetLogs.Click += new System.EventHandler(this.buttonGetLogs_Click);
            // 
            // FormUpdaterOverUSB
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(491, 409);
            this.Controls.Add(this.buttonGetLogs);
            this.Controls.Add(this.buttonUpdate);
            this.Controls.Add(this.labelSerialNumberColumn);
            this.Controls.Add(this.labelVersionColumn);
            this.Controls.Add(this.labelStatusColumn);
            this.Controls.Add(this.flowLayoutPanelDeviceList);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(507, 4096);
            this.MinimumSize = new System.Drawing.Size(507, 200);
            this.Name = "FormUpdaterOverUSB";
            this.Text = "UpdaterOverUSB";
            this.Load += new System.EventHandler(this.FormUpdaterOverUSB_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}
