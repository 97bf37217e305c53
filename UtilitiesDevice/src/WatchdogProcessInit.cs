using System;
using System.Threading;

namespace Utilities.Device
{
    /// <summary>
    /// The watchdog process initialization class.
    /// </summary>
    public class WatchdogProcessInit : IDisposable
    {
        private Timer stepTimer;

        private bool disposedValue = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="WatchdogProcessInit"/> class.
        /// </summary>
        public WatchdogProcessInit()
        {
            // The timer starts disarmed. When a step times out, the callback clears IsAlive on a
            // pool thread, and nothing sets it back to true.
            this.stepTimer = new Timer((callback) => { this.IsAlive = false; }, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            this.InitCompleted = false;
            this.IsAlive = true;
        }

        /// <summary>
        /// Gets a value indicating whether the initialization was completed.
        /// </summary>
        public bool InitCompleted { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the process is alive or timed-out.
        /// </summary>
        public bool IsAlive { get; private set; }

        /// <summary>
        /// Start a timed step.
        /// </summary>
        /// <param name="timeout">The timespan value that represent the time-out for the current step.</param>
        public void StartStep(TimeSpan timeout)
        {
            // A zero period makes the step fire once. Calling StartStep again restarts the
            // countdown. After Complete or Dispose the timer is null, so this throws.
            this.stepTimer.Change(timeout, TimeSpan.Zero);
        }

        /// <summary>
        /// Update the state that the init process was completed.
        /// </summary>
        public void Complete()
        {
            // The timer is disarmed before completion is flagged, so no further timeout clears
            // IsAlive after success. Complete also disposes the instance.
            this.stepTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            this.InitCompleted = true;
            this.Dispose();
        }

        /// <summary>
        /// Dispose all the necessary objects.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Dispose all the necessary objects.
        /// </summary>
        /// <param name="disposing">The value which indicate if the object must be disposed.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the first call releases the timer; later calls do nothing.
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    this.stepTimer.Dispose();
                    this.stepTimer = null;
                }

                this.disposedValue = true;
            }
        }
    }
}
