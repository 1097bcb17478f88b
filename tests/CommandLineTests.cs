/*
 * Starts the built program as a child process with help or rejected arguments, then checks the
 * text it prints and its exit code.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;

namespace DiscoveryTool.Tests
{
    /// <summary>
    /// Runs the built exe in a child process, as a user starts it.
    /// </summary>
    public class CommandLineTests
    {
        [Theory]
        [InlineData("--help", "-p, --filepath")]
        [InlineData("-d 700", "Invalid delay value supplied: 700secs.")]
        [InlineData("-d abc", "Option 'd, delay' is defined with a bad format.")]
        [InlineData("-p \"\"", "Error in filepath parameter.")]
        public async Task RejectedArgumentsExitWithDetectionErrorCode(string arguments, string expectedOutput)
        {
            var exe = typeof(BizLogic).Assembly.Location;
            var onMono = Type.GetType("Mono.Runtime") != null;
            // Under Mono the launcher runs the exe, and the exe path is quoted and placed first so
            // spaces in it stay one argument.
            var start = new ProcessStartInfo(onMono ? "mono" : exe, (onMono ? "\"" + exe + "\" " : "") + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // Stderr is drained in the background while stdout is read, so a child that fills
                // either pipe cannot block the run.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd() + await error;
                process.WaitForExit();

                Assert.Contains(expectedOutput, output);
                // Every case, help included, must exit with code 11.
                Assert.Equal(11, process.ExitCode);
            }
        }
    }
}
