using System;
using System.Windows.Forms;

namespace Sv2Updater
{
    internal static class Program
    {
        /// <summary>
        /// Runs the updater window; it reads its own command-line options.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormUpdaterOverUSB());
        }
    }
}
