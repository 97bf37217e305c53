/*
 * Exercises Utilities.Device's helpers one after another in a single Main. It covers a read-only
 * setting with a default, a settings round trip and a protected file round trip through temp
 * files, an event, and a watchdog start step. It then queries addresses through connman and .NET,
 * watches three seconds of IP change events and prints the board information. A WatchdogListener
 * runs last.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.Threading;
using Utilities.Device;

namespace UtilitiesDeviceExample
{
    /// <summary>
    /// Only User carries DataMember, so a DataContract serializer writes just that member.
    /// </summary>
    [DataContract]
    public class Credentials
    {
        [DataMember]
        public string User { get; set; }
    }

    public class ExampleSettings : SettingsBase
    {
        public int Volume { get; set; }

        public static ExampleSettings LoadFrom(string file)
        {
            return (ExampleSettings)Load(file, typeof(ExampleSettings));
        }

        public void SaveTo(string file)
        {
            // Save takes no path, so the target file name is set on the instance first.
            this.FileName = file;
            this.Save();
        }
    }

    /// <summary>
    /// Calls each job of Utilities.Device and prints what it returns.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Console.WriteLine("ReadOnlySettings network/hostname: " + ReadOnlySettings.Get("settings/network/hostname", "(default)"));

            string settingsFile = Path.Combine(Path.GetTempPath(), "example-settings.xml");
            new ExampleSettings { Volume = 7 }.SaveTo(settingsFile);
            Console.WriteLine("SettingsBase saved and loaded Volume: " + ExampleSettings.LoadFrom(settingsFile).Volume);

            string protectedFile = Path.Combine(Path.GetTempPath(), "example-credentials.bin");
            Credentials restored;
            bool saved = ProtectedFile.Save(protectedFile, new Credentials { User = "admin" });
            // Interpolation holes are evaluated left to right, so Restore assigns restored before
            // restored?.User reads it; the ?. gives an empty hole when restore yields null.
            Console.WriteLine($"ProtectedFile saved: {saved}, restored: {ProtectedFile.Restore(protectedFile, out restored)} ({restored?.User})");

            RemotingFriendlyEvent<string> remotingEvent = new RemotingFriendlyEvent<string>();
            remotingEvent.Register((sender, text) => Console.WriteLine("RemotingFriendlyEvent signalled: " + text));
            remotingEvent.Signal(null, "hello");

            WatchdogProcessInit init = new WatchdogProcessInit();
            init.StartStep(TimeSpan.FromSeconds(5));
            init.Complete();
            Console.WriteLine("WatchdogProcessInit completed: " + init.InitCompleted + ", alive: " + init.IsAlive);

            Console.WriteLine("At least one address assigned (connman): " + NetInterfaceMonitor.IsAtLeastOneAddressAssigned());
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // GetIPv4Address is an extension on NetworkInterface, and a null result prints as
                // none.
                Console.WriteLine($"Interface {networkInterface.Name}: IPv4 {networkInterface.GetIPv4Address() ?? "none"}");
            }

            NetInterfaceMonitor monitor = new NetInterfaceMonitor();
            // The handler is attached before Start, so every change reported after starting
            // reaches it.
            monitor.IPChanged += (sender, change) => Console.WriteLine($"IP change: {change.Operation} {change.InterfaceName} {change.IPAddress}");
            monitor.Start();
            Console.WriteLine("Watching IP changes for 3 seconds...");
            Thread.Sleep(3000);
            monitor.Stop();

            Console.WriteLine("Board: " + new LiberatusBoardInformation());

            // The lambda passed in always returns true, and the using disposes the listener once
            // Run returns.
            using (WatchdogListener listener = new WatchdogListener(() => true))
            {
                Console.WriteLine("WatchdogListener running; send SIGTERM or SIGINT (Ctrl+C) to stop.");
                listener.Run();
                Console.WriteLine("WatchdogListener stopped by signal.");
            }
        }
    }
}
