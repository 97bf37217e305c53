namespace Utilities.Device
{
    using System;
    using System.Threading;
    using log4net;
    using Mono.Unix;

    /// <summary>
    /// Routine check invoked before notifying the systemd watchdog.
    /// </summary>
    /// <returns>A boolean representing the status of the external entities, true if all is good</returns>
    public delegate bool WatchdogListenerHandler();

    /// <summary>
    /// Waits for an exit signal or performs systemd service notify (watchdog).
    /// </summary>
    /// <remarks>
    /// See: https://www.freedesktop.org/software/systemd/man/sd-daemon.html
    /// </remarks>
    public class WatchdogListener : IDisposable
    {
        private bool disposed = false;
        private ManualResetEventSlim exitWaitHandle = new ManualResetEventSlim(false);
        private CancellationTokenSource cancelNotifyTokenSource = new CancellationTokenSource();
        private WatchdogListenerHandler routineCheckHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="WatchdogListener"/> class.
        /// </summary>
        /// <param name="routineCheckHandler">An event-handler to be invoked to check for system readiness before notifying the systemd watchdog.</param>
        public WatchdogListener(WatchdogListenerHandler routineCheckHandler)
        {
            this.routineCheckHandler = routineCheckHandler;
            this.NotifySystemdWatchdog();
        }

        /// <summary>
        /// Waits for an exit signal or performs systemd service notify (watchdog).
        /// </summary>
        public void Run()
        {
            this.Run(CancellationToken.None);
        }

        /// <summary>
        /// Waits for an exit signal or performs systemd service notify (watchdog).
        /// </summary>
        /// <param name="cancelToken">A cancelation token to externally stop this method.</param>
        public void Run(CancellationToken cancelToken)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(nameof(WatchdogListener));
            }

            this.RegisterSignal();

            this.WaitThenStopNotifying(cancelToken);
        }

        /// <summary>
        /// Waits on a separate thread for an exit signal or performs systemd service notify (watchdog).
        /// </summary>
        /// <param name="cancelToken">A cancelation token to externally stop this method.</param>
        public void RunAsThread(CancellationToken cancelToken)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(nameof(WatchdogListener));
            }

            this.RegisterSignal();

            Thread runThread = new Thread(() => this.WaitThenStopNotifying(cancelToken))
            {
                Name = "WDogLst/RunThrd",
            };
            runThread.Start();
        }

        /// <summary>
        /// Dispose current object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose all disposable objects.
        /// </summary>
        /// <param name="disposing">True if is called by user, false if called by finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.exitWaitHandle?.Dispose();
                this.exitWaitHandle = null;
                this.cancelNotifyTokenSource.Cancel();
            }

            this.disposed = true;
        }

        /// <summary>
        /// Waits for the exit signal or the token, whichever comes first, then stops the notify thread.
        /// </summary>
        private void WaitThenStopNotifying(CancellationToken cancelToken)
        {
            try
            {
                this.exitWaitHandle.Wait(cancelToken);
            }
            catch (OperationCanceledException)
            {
            }

            this.cancelNotifyTokenSource.Cancel();
        }

        private void RegisterSignal()
        {
            Thread handleThread = new Thread(() =>
            {
                UnixSignal.WaitAny(new UnixSignal[] {
                    new UnixSignal(Mono.Unix.Native.Signum.SIGTERM),
                    new UnixSignal(Mono.Unix.Native.Signum.SIGINT)
                }, System.Threading.Timeout.Infinite);

                this.exitWaitHandle?.Set();
            })
            {
                Name = "WDogLst/Waiter",
                // With no signal it waits for ever, so it must not keep the process alive.
                IsBackground = true,
            };
            handleThread.Start();
        }

        private void NotifySystemdWatchdog()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(nameof(WatchdogListener));
            }

            Thread watchdogThread = new Thread(() =>
            {
                int watchdogUsec = 2000000;
                bool vaildWhatchdogUsec = true;

                if (!Int32.TryParse(Environment.GetEnvironmentVariable("WATCHDOG_USEC"), out watchdogUsec))
                {
                    watchdogUsec = 2000000;
                    vaildWhatchdogUsec = false;
                }

                int notifyIntervalMs = watchdogUsec / 2000;

                while (!this.cancelNotifyTokenSource.IsCancellationRequested)
                {
                    if ((this.routineCheckHandler?.Invoke() ?? false) && vaildWhatchdogUsec)
                    {
                        NativeMethods.sd_notify(0, "WATCHDOG=1");
                    }

                    this.cancelNotifyTokenSource.Token.WaitHandle.WaitOne(notifyIntervalMs);
                }
            })
            {
                Name = "WDogLst/Notify",
            };
            watchdogThread.Start();
        }
    }
}
