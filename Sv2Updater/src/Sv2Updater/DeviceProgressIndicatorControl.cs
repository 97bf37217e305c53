using System.Drawing;
using System.Windows.Forms;

namespace Sv2Updater
{
    /// <summary>
    /// One row of the device list: selection, serial number and address, version, progress and status.
    /// </summary>
    public class DeviceProgressIndicatorControl : UserControl
    {
        private readonly CheckBox checkBoxSelected = new CheckBox();
        private readonly Label labelSerialNumber = new Label();
        private readonly Label labelAddress = new Label();
        private readonly Label labelVersion = new Label();
        private readonly Label labelStatus = new Label();
        private readonly ProgressBar progressBar = new ProgressBar();

        public DeviceProgressIndicatorControl(string identifier)
        {
            Identifier = identifier;
            ProgressIndicator = new ProgressIndicator(progressBar);
            Size = new Size(440, 36);
            Margin = new Padding(0, 0, 0, 2);

            checkBoxSelected.Location = new Point(0, 2);
            checkBoxSelected.Size = new Size(16, 16);
            labelSerialNumber.Location = new Point(18, 2);
            labelSerialNumber.Size = new Size(115, 14);
            labelSerialNumber.Text = identifier;
            labelSerialNumber.AccessibleName = LabelSerialNumber;
            labelAddress.Location = new Point(18, 18);
            labelAddress.Size = new Size(220, 14);
            labelAddress.ForeColor = SystemColors.GrayText;
            labelVersion.Location = new Point(136, 2);
            labelVersion.Size = new Size(100, 14);
            labelVersion.AccessibleName = LabelVersion;
            progressBar.Location = new Point(240, 2);
            progressBar.Size = new Size(76, 14);
            labelStatus.Location = new Point(320, 2);
            labelStatus.Size = new Size(120, 32);
            Controls.AddRange(new Control[] { checkBoxSelected, labelSerialNumber, labelAddress, labelVersion, progressBar, labelStatus });
        }

        /// <summary>Caption of the serial number, shared by every row.</summary>
        public static string LabelSerialNumber { get; set; }

        /// <summary>Caption of the address, shared by every row.</summary>
        public static string LabelAddress { get; set; }

        /// <summary>Caption of the version, shared by every row.</summary>
        public static string LabelVersion { get; set; }

        /// <summary>The serial number this row stands for.</summary>
        public string Identifier { get; private set; }

        /// <summary>The client of the device this row is reached through.</summary>
        public UsbUpdaterClient Device
        {
            get
            {
                return device;
            }

            set
            {
                device = value;
                labelAddress.Text = LabelAddress + " " + System.IO.Path.GetFileName(value.DevicePath);
            }
        }

        private UsbUpdaterClient device;

        /// <summary>Whether the row is selected for the update; settable from any thread.</summary>
        public bool IsSelected
        {
            get
            {
                return checkBoxSelected.Checked;
            }

            set
            {
                if (InvokeRequired)
                {
                    Invoke(new MethodInvoker(() => checkBoxSelected.Checked = value));
                }
                else
                {
                    checkBoxSelected.Checked = value;
                }
            }
        }

        public ProgressIndicator ProgressIndicator { get; private set; }

        internal void SetVersion(string version)
        {
            labelVersion.Text = version;
        }

        /// <summary>
        /// Shows the progress; a negative percentage marks an error. Null text keeps the status.
        /// </summary>
        internal void SetProgress(int percent, string text)
        {
            progressBar.Value = percent < 0 ? 100 : System.Math.Min(percent, 100);
            labelStatus.ForeColor = percent < 0 ? Color.Red : SystemColors.ControlText;
            if (text != null)
            {
                labelStatus.Text = text;
            }
        }
    }
}
