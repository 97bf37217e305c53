/*
 * Starts the unit script as a child process for one test and drives it line by line over standard
 * input and output. The constructor waits for a "ready" line, each Command waits for a "done"
 * line, and Dispose kills the process. Reports collects progress snapshots under a lock, whichever
 * thread reports them, and WaitFor polls that list until a matching snapshot of the wanted type
 * appears or the timeout fails the test. Unit and Uuid build the --unit arguments, so that one
 * number ties together a unit's address, identifier, name and MAC.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using KVMClient;
using Xunit;

namespace Tests.KVMClient
{
    /// <summary>
    /// Runs stubs/unit/unit.py, the stand-in IP-KVM units, for one test.
    /// </summary>
    internal sealed class UnitStandIn : IDisposable
    {
        public const string Admin = "admin:secret:admin";

        public const string DefaultAdmin = "owner:secret:defaultadmin";

        private readonly Process process;

        public UnitStandIn(bool multicast, params string[] units)
        {
            // The script path is resolved from the test assembly's folder, four levels up.
            string script = Path.Combine(Path.GetDirectoryName(typeof(UnitStandIn).Assembly.Location), "../../../../stubs/unit/unit.py");
            // Both user constants are always passed, and each unit string becomes its own --unit
            // argument.
            string arguments = script + (multicast ? " --multicast" : string.Empty) + " --user " + Admin + " --user " + DefaultAdmin +
                string.Concat(units.Select(u => " --unit " + u));
            // Standard output is read synchronously, so every read below blocks until the script
            // writes a whole line.
            this.process = Process.Start(new ProcessStartInfo("/usr/bin/python3", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // Any first line other than "ready" fails the test inside the constructor.
            Assert.Equal("ready", this.process.StandardOutput.ReadLine());
        }

        public static string Unit(int lastOctet, string kind)
        {
            return $"127.0.0.{lastOctet},{Uuid(lastOctet)},{kind},Unit-{lastOctet},02:00:00:00:00:{lastOctet:X2}";
        }

        public static string Uuid(int lastOctet)
        {
            return $"00000000-0000-0000-0000-0000000000{lastOctet:X2}";
        }

        public void Command(string command)
        {
            this.process.StandardInput.WriteLine(command);
            // Each command must be answered by exactly one "done" line, or later reads fall out of
            // step with the commands.
            Assert.Equal("done", this.process.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            this.process.Kill();
            this.process.WaitForExit();
            this.process.Dispose();
        }
    }

    /// <summary>
    /// Collects what the monitor reports.
    /// </summary>
    internal sealed class Reports : IProgress<UnitProgressSnapshot>
    {
        /// <summary>
        /// Report may be called from other threads, so every access locks the list itself.
        /// </summary>
        private readonly List<UnitProgressSnapshot> received = new List<UnitProgressSnapshot>();

        public void Report(UnitProgressSnapshot value)
        {
            lock (this.received)
            {
                this.received.Add(value);
            }
        }

        /// <summary>
        /// Returns the newest matching snapshot, and older matches stay in the list, so a test that
        /// needs a fresh report calls Clear first.
        /// </summary>
        public UnitSnapshot WaitFor(UnitSnapshotProgressType type, Func<UnitSnapshot, bool> condition, int seconds = 40)
        {
            UnitSnapshot found = null;
            Assert.True(
                SpinWait.SpinUntil(
                    () =>
                    {
                        lock (this.received)
                        {
                            // The match is stored in the captured local so that it can be returned
                            // once SpinUntil succeeds.
                            found = this.received.LastOrDefault(r => r.ProgressType == type && condition(r.Snapshot))?.Snapshot;
                            return found != null;
                        }
                    },
                    TimeSpan.FromSeconds(seconds)),
                "no " + type + " report came that fits");
            return found;
        }

        public void Clear()
        {
            lock (this.received)
            {
                this.received.Clear();
            }
        }
    }
}
