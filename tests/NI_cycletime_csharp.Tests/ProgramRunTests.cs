using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace NI_cycletime_csharp.Tests
{
    /// <summary>
    /// Runs the built program in a terminal, as a user does, with the keys on its input.
    /// Both tests use 127.0.0.1:5025, so they stay in this one class and never run at once.
    /// </summary>
    public class ProgramRunTests
    {
        static (String output, int exitCode) runProgram(String keys)
        {
            var startInfo = new ProcessStartInfo("script", new[] { "-qfec", "dotnet NI_cycletime_csharp.dll", "/dev/null" })
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(startInfo))
            {
                process.StandardInput.Write(keys);
                process.StandardInput.Flush();
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(120000))
                {
                    process.Kill(true);
                    throw new TimeoutException("The program did not end: " + output.Result);
                }
                return (output.Result, process.ExitCode);
            }
        }

        [Fact]
        public void WithNoVnaItSaysItCouldNotConnectAndClosesOnAKey()
        {
            var (output, exitCode) = runProgram("x");

            Assert.Contains("Could not connect to the VNA software through TCP.", output);
            Assert.Contains("Press any key to close...", output);
            Assert.Equal(0, exitCode);
        }
    }
}
