/*
 * Maps progress updates, keyed by serial number, onto rows of a WinForms device list. Each public
 * method wraps its change in a delegate that OnRow runs on the panel's UI thread. OnRow finds the
 * row by its Identifier or adds a new one, so any method can be the first call for a serial
 * number. After each change the overall indicator, when present, is set to the mean progress of
 * all rows.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Sv2Updater
{
    /// <summary>
    /// Keeps one row per serial number in the device list, creating rows as needed; every call is
    /// safe from any thread.
    /// </summary>
    public class ProgressTracker
    {
        private readonly ProgressIndicator totalProgress;
        private readonly FlowLayoutPanel deviceListPanel;

        /// <param name="totalProgress">Shows the average progress of the rows; may be null.</param>
        /// <param name="deviceListPanel">The panel holding the rows.</param>
        public ProgressTracker(ProgressIndicator totalProgress, FlowLayoutPanel deviceListPanel)
        {
            this.totalProgress = totalProgress;
            this.deviceListPanel = deviceListPanel;
        }

        public void AddItem(string serialNumber)
        {
            // The empty change only makes sure that the row exists.
            OnRow(serialNumber, row => { });
        }

        public void SetDevice(string serialNumber, UsbUpdaterClient device)
        {
            OnRow(serialNumber, row => row.Device = device);
        }

        public void SetVersion(string serialNumber, string version)
        {
            OnRow(serialNumber, row => row.SetVersion(version));
        }

        public void SelectItem(string serialNumber, bool selected)
        {
            OnRow(serialNumber, row => row.IsSelected = selected);
        }

        public void UpdateItem(string serialNumber, int percentComplete)
        {
            // Null text keeps the row's current status text and changes only its bar.
            UpdateItem(serialNumber, percentComplete, null);
        }

        public void UpdateItem(string serialNumber, int percentComplete, string text)
        {
            OnRow(serialNumber, row => row.SetProgress(percentComplete, text));
        }

        private void OnRow(string serialNumber, Action<DeviceProgressIndicatorControl> change)
        {
            MethodInvoker apply = () =>
            {
                // Rows are matched by exact, case-sensitive Identifier, so a serial number
                // differing only in case gets a row of its own.
                DeviceProgressIndicatorControl row = deviceListPanel.Controls.OfType<DeviceProgressIndicatorControl>().FirstOrDefault(r => r.Identifier == serialNumber);
                if (row == null)
                {
                    row = new DeviceProgressIndicatorControl(serialNumber);
                    deviceListPanel.Controls.Add(row);
                }

                change(row);
                if (totalProgress != null)
                {
                    // The list can't be empty here, because the row was just found or added.
                    // Example: rows at 100, 100 and 45 average 81.67, which is set as 81.
                    totalProgress.PercentComplete = (int)deviceListPanel.Controls.OfType<DeviceProgressIndicatorControl>().Average(r => r.ProgressIndicator.PercentComplete);
                }
            };
            // Invoke blocks until the UI thread has applied the change, so a worker thread sees it
            // done on return. On the UI thread the change runs inline.
            if (deviceListPanel.InvokeRequired)
            {
                deviceListPanel.Invoke(apply);
            }
            else
            {
                apply();
            }
        }
    }
}
