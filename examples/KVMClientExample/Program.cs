/*
 * Drives KVMClient's UnitAccess singleton from the command line. It parses the address range and
 * registers a printing progress sink on the monitor, then starts monitoring. Next it scans the
 * range while printing found units and scan progress, waits the given seconds and stops. Finally
 * it prints the resulting unit list and disposes the access object.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using KVMClient;

namespace KVMClientExample
{
    /// <summary>
    /// Starts monitoring, scans the address range given on the command line, prints the unit
    /// snapshots as they change, then stops.
    /// Usage: KVMClientExample.exe FIRST-LAST/PREFIX [SECONDS] [USER PASSWORD]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Calls the delegate synchronously on whichever thread reports, unlike Progress&lt;T&gt;,
        /// which posts to the captured synchronization context or the thread pool.
        /// </summary>
        private sealed class PrintingProgress<T> : IProgress<T>
        {
            private readonly Action<T> print;

            public PrintingProgress(Action<T> print)
            {
                this.print = print;
            }

            public void Report(T value)
            {
                this.print(value);
            }
        }

        public static int Main(string[] args)
        {
            IPV4AddressRange range;
            if (args.Length < 1 || !IPV4AddressRange.TryParse(args[0], out range))
            {
                Console.WriteLine("Usage: KVMClientExample.exe FIRST-LAST/PREFIX [SECONDS] [USER PASSWORD]");
                return 1;
            }

            // Defaults to 15 seconds; a non-numeric second argument makes int.Parse throw
            // FormatException.
            int seconds = args.Length > 1 ? int.Parse(args[1]) : 15;
            // Credentials are built only when there are at least four arguments, so a user without
            // a password leaves them null. Wait blocks Main and rethrows any failure wrapped in an
            // AggregateException.
            MainAsync(range, seconds, args.Length > 3 ? new Credentials { UserName = args[2], Password = args[3] } : null).Wait();
            return 0;
        }

        private static async Task MainAsync(IPV4AddressRange range, int seconds, Credentials credentials)
        {
            UnitAccess access = UnitAccess.Instance;
            // Registered before StartMonitoringAsync, so the sink is already in place for the
            // first reports.
            access.Monitor.RegisterProgress(new PrintingProgress<UnitProgressSnapshot>(Print));
            if (credentials != null)
            {
                access.SV2Credentials = credentials;
            }

            await access.StartMonitoringAsync(CancellationToken.None);
            Console.WriteLine("Monitoring started; scanning " + range);
            int found = await access.ScanAddressRangeAsync(
                range,
                CancellationToken.None,
                TimeSpan.FromSeconds(2),
                8,
                new PrintingProgress<UnitDiscoveryEntry>(unit => Console.WriteLine($"Found {unit.UnitTypeUrn} {unit.Uuid} at {unit.Uri}")),
                new PrintingProgress<UnitIPProgressInfo>(info => Console.WriteLine($"Scan progress {info.CurrentScannedCount}/{info.TotalScanCount}")));
            Console.WriteLine($"Scan found {found} unit(s); watching for {seconds} s");

            await Task.Delay(TimeSpan.FromSeconds(seconds));
            await access.StopMonitoringAsync(CancellationToken.None);
            // Monitor.Units is still read after the stop, showing each unit's state as monitoring
            // left it.
            foreach (UnitSnapshot unit in access.Monitor.Units)
            {
                Console.WriteLine($"Unit {unit.Uuid} {unit.Uri} present={unit.IsPresent} {unit.Responsiveness} after stop");
            }

            access.Dispose();
        }

        private static void Print(UnitProgressSnapshot progress)
        {
            UnitSnapshot unit = progress.Snapshot;
            Console.WriteLine(
                $"{progress.ProgressType}: {unit.Uuid} {unit.Uri} present={unit.IsPresent} {unit.Responsiveness} {unit.DeviceType} " +
                $"name='{unit.LastKnownFriendlyName}' mac={unit.PhysicalAddress} privileges=[{unit.UserPrivileges}]");
        }
    }
}
