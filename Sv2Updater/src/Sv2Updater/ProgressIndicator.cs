using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;

namespace Sv2Updater
{
    /// <summary>
    /// Thread-safe class to control progress bars, providing
    /// access to state and colour, in addition to the value property.
    /// </summary>
    public class ProgressIndicator
    {
        /// <summary>
        /// Logger named after this class. Every failure here is logged at Debug level only.
        /// </summary>
        protected static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // enumerated constants for progress bar state
        public enum ProgressBarState
        {
            /// <summary>
            /// These values are sent unchanged as the PBM_SETSTATE argument, so they must remain 1,
            /// 2 and 3.
            /// </summary>
            Normal = 0x0001,
            Error = 0x0002,
            Paused = 0x0003
        }

        // colour constants
        const uint CLR_DEFAULT = 0xff000000;

        // message constants (since .NET class library doesn't define these)
        const int PBM_SETBARCOLOR = 1033;
        /// <summary>
        /// Both are WM_USER (1024) plus an offset: 1024 + 9 and 1024 + 16.
        /// </summary>
        const int PBM_SETSTATE = 1040;

        private ProgressBar progressBar;       // progress bar control

        /// <summary>
        /// Constructor - returns a progress bar manager given
        /// a progress bar control.
        /// </summary>
        public ProgressIndicator(ProgressBar bar)
        {
            progressBar = bar;
        }

        /// <summary>
        /// Kept private so every instance comes through the constructor that takes a bar.
        /// </summary>
        private ProgressIndicator() { }

        /// <summary>
        /// Get progress bar's value.
        /// </summary>
        public int PercentComplete
        {
            get
            {
                int localValue = 0;
                //calling this method may fail if called from a thread that did not create the control, or any of the win32 forms controls might not be thread aware.
                try
                {
                    // Read directly on the calling thread; on failure 0 is returned.
                    localValue = this.progressBar.Value;
                }
                catch (Exception e)
                {
                    Log.Debug("Get PercentComplete threw an exception:", e);
                }
                return localValue;
            }

            set
            {
                // The comparison reads the value on the caller's thread, while the write is queued
                // to the bar's thread and not awaited. Values outside Minimum..Maximum make the
                // queued assignment throw on that thread.
                if (value != this.progressBar.Value)
                {
                    //calling this method may fail if called from a thread that did not create the control, or any of the win32 forms controls might not be thread aware.
                    try
                    {
                        // BeginInvoke throws if the bar has no window handle yet; the exception is
                        // logged and the value is not set.
                        this.progressBar.BeginInvoke(new MethodInvoker(() => SetProgressBarValue(value)));
                    }
                    catch(Exception e)
                    {
                        Log.Debug("Invoking SetProgressBarValue threw an exception:", e);
                    }
                }
            }
        }  // property PercentComplete

        /// <summary>
        /// Set progress bar's state.
        /// </summary>
        public void SetProgressBarState(ProgressBarState state)
        {
            //calling this method may fail if called from a thread that did not create the control, or any of the win32 forms controls might not be thread aware.
            try
            {
                this.progressBar.BeginInvoke(new MethodInvoker(() => SetState(state)));
            }
            catch (Exception e)
            {
                Log.Debug("Invoking SetState threw an exception:", e);
            }
        }  

        /// <summary>
        /// Set progress bar's color.
        /// </summary>
        public void SetProgressBarColor(Color newColor)
        {
            //calling this method may fail if called from a thread that did not create the control, or any of the win32 forms controls might not be thread aware.
            try
            {
                this.progressBar.BeginInvoke(new MethodInvoker(() => SetColor(newColor)));
            }
             catch (Exception e)
            {
                Log.Debug("Invoking SetColor threw an exception:", e);
            }
        }

        private void SetProgressBarValue(int value)
        {
            this.progressBar.Value = value;
            this.progressBar.Refresh();           //bar does not repaint if caption changes.
            this.progressBar.Update();
        }

        private void SetColor(Color newColor)
        {
            this.progressBar.ForeColor = newColor;
            NativeMethods.SendMessage(progressBar.Handle, PBM_SETBARCOLOR, IntPtr.Zero, (IntPtr)DotNetColorToProgressBarColor(newColor));
        }

        private uint DotNetColorToProgressBarColor(Color color)
        {
            // Transparent maps to CLR_DEFAULT, which returns the bar to its default colour.
            if (color == Color.Transparent)
            {
                return CLR_DEFAULT;
            }

            // ToWin32 gives 0x00BBGGRR with alpha dropped: Color.Red becomes 0x000000FF.
            return (uint)ColorTranslator.ToWin32(color);
        }

        private void SetState(ProgressBarState state)
        {
            NativeMethods.SendMessage(this.progressBar.Handle, PBM_SETSTATE, (IntPtr)state, IntPtr.Zero);
        }

    }  // class ProgressIndicator

}
