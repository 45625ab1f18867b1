/*
 * Tests the scripted call flow both end to end and directly. The scripted runs start the SIP
 * server program and a harness run that uses a script.xml built from the Script template. They
 * then read back the per-call result files and compare them with the server's output lines. The
 * remaining tests call CallScript, TransferMessage and DeserializeScript directly. The server's
 * "Answered <id>" and "DTMF 1 <id>" lines are what tie each result file and each script run to a
 * call.
 */
using System.IO;
using System.Linq;
using CallFlowScripting;
using CallFlowScripting.Events;
using Xunit;

namespace TestHarnessConsole.Tests
{
    public class CallFlowScriptingTests
    {
        /// <summary>
        /// These arguments name script.xml, which is the file name HarnessRun writes into its fresh
        /// folder.
        /// </summary>
        private const string Calls = "-tc 3 -wpc 10 -wpcb 200 -rw 5 -sf script.xml";
        /// <summary>
        /// string.Format fills {0} with the expected transfer, and an empty string leaves the
        /// ExpectedTransfer element empty.
        /// </summary>
        private const string Script = @"<CallScript>
  <ExpectedTransfer>{0}</ExpectedTransfer>
  <Steps>
    <Step Action=""Wait"" Value=""200"" />
    <Step Action=""SendDtmf"" Value=""1"" />
  </Steps>
</CallScript>";
        /// <summary>
        /// A raw REFER with CRLF line ends and an empty body after the blank line; the parsing test
        /// reads back its Call-ID and the user part of Refer-To.
        /// </summary>
        private const string Refer = "REFER sip:1009@127.0.0.1:40000;transport=tcp SIP/2.0\r\nCall-ID: 8f14e45f\r\nCSeq: 2 REFER\r\n"
            + "Refer-To: <sip:5678@127.0.0.1>\r\nContent-Length: 0\r\n\r\n";

        /// <summary>
        /// The server is always told to transfer to 5678. Expecting 5678 gives exit 0 and Success_
        /// files, and expecting 9999 gives exit 2 and Failed_ files. In both cases every saved
        /// script records 5678 and all steps succeed, so only the transfer comparison decides the
        /// outcome.
        /// </summary>
        [Theory]
        [InlineData("5678", 0, "Success_")]
        [InlineData("9999", 2, "Failed_")]
        public void EveryScriptedCallWritesItsResult(string expectedTransfer, int exitCode, string prefix)
        {
            using (var server = new Server("--transfer-to 5678"))
            {
                var run = new HarnessRun(Calls, string.Format(Script, expectedTransfer));

                Assert.Equal(exitCode, run.ExitCode);
                var results = Directory.GetFiles(Path.Combine(run.Folder, "Results"));
                Assert.Equal(3, results.Length);
                foreach (var file in results)
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    Assert.StartsWith(prefix, name);
                    // The name after the prefix must be a call id the server logged as answered,
                    // so Success_abc pairs with a line starting "Answered abc".
                    Assert.Contains(server.Lines, line => line.StartsWith("Answered " + name.Substring(prefix.Length)));
                    var script = CallScript.DeserializeScript(file);
                    Assert.Equal("5678", script.TransferredTo);
                    Assert.All(script.Steps, step => Assert.Equal(ReturnCode.Success, step.Result));
                }
            }
        }

        /// <summary>
        /// The first case runs the default script with an empty expected transfer. The second
        /// writes a bare &lt;Steps /&gt; file, which DeserializeScript turns into null, as the last
        /// test shows. All three calls are still counted, as successes in the first case and as
        /// failures in the second.
        /// </summary>
        [Theory]
        [InlineData("--answer 2", null, "Success Count: 3 Failure Count: 0")]
        [InlineData("", "<Steps />", "Success Count: 0 Failure Count: 3")]
        public void ACallWithNoScriptToRunIsStillCounted(string serverArgs, string script, string counts)
        {
            using (new Server(serverArgs))
            {
                var run = new HarnessRun("-tc 3 -wpc 300 -wpcb 200 -rw 5 -w -sf script.xml", script ?? string.Format(Script, ""));

                // Only text from the last "Success Count:" is checked, so earlier lines with the
                // same words cannot satisfy the assertion.
                Assert.StartsWith(counts, run.Output.Substring(run.Output.LastIndexOf("Success Count:")));
            }
        }

        [Fact]
        public void RemoteHoldRunsTheScriptAgain()
        {
            using (var server = new Server("--transfer-to 5678 --hold"))
            {
                var run = new HarnessRun(Calls, string.Format(Script, "5678"));

                Assert.Equal(0, run.ExitCode);
                var answered = server.Lines.Where(line => line.StartsWith("Answered ")).Select(line => line.Split(' ')[1]).ToList();
                Assert.Equal(3, answered.Count);
                // Each of the three answered calls must log DTMF 1 exactly twice, once for the
                // first script run and once for the run repeated under --hold.
                Assert.All(answered, callId => Assert.Equal(2, server.Lines.Count(line => line == "DTMF 1 " + callId)));
            }
        }

        [Fact]
        public void TransferMessageGivesTheCallIdAndDigitsOfARefer()
        {
            var message = TransferMessage.ParseSIPMessage(Refer);

            Assert.Equal("8f14e45f", message.JustTheCallId());
            Assert.Equal("5678", message.JustTheTransferDigits());
        }

        /// <summary>
        /// A single zero wait with no expected transfer succeeds. Setting ExpectedTransfer makes
        /// the script fail until a REFER for 5678 reaches HandleTransferEvent. An unknown action
        /// then gets Failure and fails the whole script again.
        /// </summary>
        [Fact]
        public void AScriptSucceedsOnlyWhenEveryStepAndAnExpectedTransferDo()
        {
            var script = new CallScript { Steps = { new Step { Action = "Wait", Value = "0" } } };
            script.RunScript(null);
            Assert.True(script.DidScriptSucceed());

            script.ExpectedTransfer = "5678";
            Assert.False(script.DidScriptSucceed());
            script.HandleTransferEvent(this, new TransferEventArgs { Message = TransferMessage.ParseSIPMessage(Refer) });
            Assert.True(script.DidScriptSucceed());

            script.Steps.Add(new Step { Action = "Dance" });
            script.RunScript(null);
            Assert.Equal(ReturnCode.Failure, script.Steps[1].Result);
            Assert.False(script.DidScriptSucceed());
        }

        [Fact]
        public void AMissingFileOrOneWithNoScriptGivesNull()
        {
            // GetTempFileName creates the file, so adding ".missing" yields a path that does not
            // exist.
            var notAScript = Path.GetTempFileName();
            File.WriteAllText(notAScript, "<Steps />");

            Assert.Null(CallScript.DeserializeScript(notAScript + ".missing"));
            Assert.Null(CallScript.DeserializeScript(notAScript));
            File.Delete(notAScript);
        }
    }
}
