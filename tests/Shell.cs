using System.Diagnostics;
using Xunit;

namespace Tests
{
    internal static class Shell
    {
        /// <summary>
        /// Runs a command with sh and asserts that it succeeded.
        /// </summary>
        public static void Run(string command)
        {
            using (Process process = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
