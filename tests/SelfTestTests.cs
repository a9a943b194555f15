/*
 * Runs the example program in a separate dotnet process with the self-test flags and only the
 * network suite. It feeds the program one scripted command, then checks the console output for two
 * network results, a final done line and no exception.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TooManyEmotes.Tests
{
    // The in-game self test, started by the example's arguments as a player would.
    public class SelfTestTests
    {
        [Fact]
        public void SelfTestRunsItsSuiteToDone()
        {
            var dir = Directory.CreateDirectory(Path.Combine(HostFixture.Root, "selftest")).FullName;
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            foreach (var arg in new[] { Path.Combine(System.AppContext.BaseDirectory, "Example.dll"), "--tme-test", "--tme-test-suites", "network" })
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            process.StandardInput.WriteLine("wait 40");
            // Closing standard input after the single command means the child gets end of input
            // once that command is read.
            process.StandardInput.Close();
            // Reading all output before WaitForExit keeps a full redirected pipe from stalling the
            // child while the test waits for it.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Contains("tme-test: network: center release -> emoting=False", output);
            Assert.Contains("tme-test: network: spoofed sender (owner 0) -> emoting=False", output);
            Assert.EndsWith("tme-test: done", output.TrimEnd());
            Assert.DoesNotContain("Exception", output);
        }
    }
}
