/*
 * Runs the built harness against the server program and checks its exit codes and console output.
 * The cases cover help text with code 10, an invalid value followed by failed registration with
 * code 1, placing five calls under a cap of concurrent calls, and the final counts in wait mode.
 * Adding -mwt 0 to the same runs turns them into their failing outcomes.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TestHarnessConsole.Tests
{
    public class HarnessTests
    {
        /// <summary>
        /// Shared by the call tests, which append their own options; this is why the string ends in
        /// a space.
        /// </summary>
        private const string Calls = "-tc 5 -cb 2 -mc 3 -wpc 10 -wpcb 200 -rw 5 ";

        [Fact]
        public void HelpListsEveryOptionAndExits10()
        {
            var run = new HarnessRun("-h");

            Assert.Equal(10, run.ExitCode);
            Assert.Contains("Options:", run.Output);
            foreach (var option in new[] { "sipserveraddress", "sipaccountname", "sipaccountpassword", "dialnumber", "maxcalls", "totalcalls",
                "callblock", "regwait", "maxwaittime", "waitpercall", "waitpercallblock", "scriptfile", "wait", "help" })
                Assert.Contains("--" + option, run.Output);
        }

        [Fact]
        public void BadValueThenNoServerFailsRegistration()
        {
            // No Server is running here, so registration cannot succeed, and the bad "-mc abc"
            // must be reported before that failure.
            var run = new HarnessRun("-rw 1 -mc abc");

            Assert.Equal(1, run.ExitCode);
            Assert.Matches("(?s)Invalid Arguments.*Registration Attempt Failed", run.Output);
        }

        [Theory]
        [InlineData("", 0)]
        [InlineData("-mwt 0", 2)]
        public void PlacesEveryCallUnderTheCap(string options, int exitCode)
        {
            using (new Server())
            {
                var run = new HarnessRun(Calls + options);

                Assert.Equal(exitCode, run.ExitCode);
                Assert.Contains("Finished Placing Calls 5", run.Output);
                // Every "Current Call(s):N" figure is parsed and must lie from 1 to 3; a reading
                // of 4 would fail the InRange check.
                var current = Regex.Matches(run.Output, @"Current Call\(s\):(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
                Assert.NotEmpty(current);
                Assert.All(current, count => Assert.InRange(count, 1, 3));
            }
        }

        /// <summary>
        /// In wait mode the exit codes are 1 when all five calls end well and 3 when all five fail,
        /// unlike the 0 and 2 without -w above.
        /// </summary>
        [Theory]
        [InlineData("", 1, "Success Count: 5 Failure Count: 0", "Process completed. Successfully")]
        [InlineData("-mwt 0", 3, "Success Count: 0 Failure Count: 5", "Process completed with 5 failures")]
        public void WaitModeCountsEveryEndedCall(string options, int exitCode, string counts, string verdict)
        {
            using (new Server())
            {
                var run = new HarnessRun(Calls + "-w " + options);

                Assert.Equal(exitCode, run.ExitCode);
                Assert.StartsWith(counts, run.Output.Substring(run.Output.LastIndexOf("Success Count:")));
                Assert.Contains(verdict, run.Output);
            }
        }
    }
}
