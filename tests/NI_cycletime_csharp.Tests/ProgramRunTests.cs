/*
 * Starts the built program the way a user would, feeds keys to its input, and checks its console
 * output and exit code. One test runs with nothing listening; the other starts ScpiServer first
 * and then reads the settings and sweep count the program left on it.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using VnaScpiServer;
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
            // With -q -f -e -c, script runs the command in a pseudo-terminal, flushes its output
            // as it comes and exits with the command's status; the transcript file is /dev/null.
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
                // Reading starts before the wait, so a full output pipe cannot keep the program
                // from ending; on timeout the whole process tree is killed.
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

        [Fact]
        public void AgainstTheStandInItSetsUpTheSweepAndTimesTwentyRounds()
        {
            var server = new ScpiServer();
            server.Start();
            String output;
            int exitCode;
            try
            {
                (output, exitCode) = runProgram("xy");
            }
            finally
            {
                // In finally, port 5025 is freed even when runProgram throws; the server's accept
                // loop swallows the exception that Stop causes.
                server.Stop();
            }

            Assert.Contains(ScpiServer.Identification, output);
            Assert.Equal(1e9, server.StartFrequency);
            Assert.Equal(9e9, server.StopFrequency);
            Assert.Equal(1601, server.Points);
            Assert.Equal("S21", server.Parameter);
            Assert.Equal("MLOG", server.Format);
            Assert.Equal(1e6, server.Bandwidth);
            Assert.Equal("BUS", server.TriggerSource);
            Assert.Equal(20, server.Sweeps);
            // \r?\n also accepts the CRLF line ends a terminal can produce.
            var rounds = Regex.Matches(output, @"Elapsed Measurement time, ms:\r?\n\d+\r?\n");
            Assert.Equal(20, rounds.Count);
            Assert.True(output.IndexOf("Press any key to close...") > rounds[19].Index);
            Assert.Equal(0, exitCode);
        }
    }
}
