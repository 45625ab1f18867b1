/*
 * Loads a call flow from XML, runs its steps against a live call, records what happened and judges
 * the outcome. DeserializeScript builds the CallScript, and RunScript carries out the Wait,
 * SendDtmf and HangUp steps. Each step gets its own Success or Failure, and no failure stops the
 * run. HandleTransferEvent is an event handler that keeps the digits of a transfer request in
 * TransferredTo. DidScriptSucceed combines the step results with that transfer, so it is only
 * meaningful once RunScript has finished and any transfer event for the call has been handled.
 * SerializeScript writes the script back with those results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using CallFlowScripting.Events;
using CallFlowScripting.Exceptions;
using log4net;
using Ozeki.VoIP;

namespace CallFlowScripting
{
    /// <summary>The result of a script step.</summary>
    public enum ReturnCode
    {
        /// <summary>
        /// NotRun is the enum's default value. A step whose XML has no Result attribute, or that
        /// RunScript has not reached, keeps it, and DidScriptSucceed counts it as not successful.
        /// </summary>
        NotRun,
        Success,
        Failure
    }

    /// <summary>
    /// Action selects what RunScript does with the step, and Value is its argument: milliseconds
    /// for Wait, digits for SendDtmf, and nothing for HangUp.
    /// </summary>
    public class Step
    {
        [XmlAttribute]
        public string Action { get; set; }
        [XmlAttribute]
        public string Value { get; set; }
        /// <summary>
        /// Result is serialized as an attribute, so a script written back by SerializeScript
        /// carries each step's outcome.
        /// </summary>
        [XmlAttribute]
        public ReturnCode Result { get; set; }
    }

    /// <summary>
    /// A call flow: the steps to run on an answered call and the transfer that the server is
    /// expected to ask for. It is read from XML, and written back with its results.
    /// </summary>
    public class CallScript
    {
        private static readonly ILog _Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public CallScript()
        {
            // An empty script runs nothing, and All over no steps is true, so it succeeds unless a
            // transfer is expected.
            Steps = new List<Step>();
        }

        /// <summary>
        /// Null or empty means no transfer is checked; otherwise it must equal TransferredTo
        /// exactly, e.g. "5678".
        /// </summary>
        public string ExpectedTransfer { get; set; }
        public List<Step> Steps { get; set; }
        /// <summary>
        /// Stays null when no transfer event arrives, so any non-empty ExpectedTransfer then fails.
        /// </summary>
        public string TransferredTo { get; set; }

        /// <summary>Gives null, and logs why, when the file is missing or holds no script.</summary>
        public static CallScript DeserializeScript(string path)
        {
            try
            {
                using (var reader = new StreamReader(path))
                {
                    // An empty or malformed file, or one whose root is not a CallScript element,
                    // makes XmlSerializer throw InvalidOperationException, and the catch turns
                    // that into null.
                    return (CallScript)new XmlSerializer(typeof(CallScript)).Deserialize(reader);
                }
            }
            catch (Exception exc)
            {
                _Log.Error(string.Format("Could not read script {0}: {1}", path, exc.Message));
                return null;
            }
        }

        public static void SerializeScript(CallScript script, string path)
        {
            // Nothing is caught here, so an I/O error reaches the caller; an existing file is
            // overwritten.
            using (var writer = new StreamWriter(path))
            {
                new XmlSerializer(typeof(CallScript)).Serialize(writer, script);
            }
        }

        /// <summary>Runs every step in order on the call, and sets each step's Result.</summary>
        public void RunScript(IPhoneCall call)
        {
            // Exceptions are caught per step, so a failing step never stops the ones after it.
            // Everything runs on the calling thread, so Wait steps block it.
            foreach (var step in Steps)
            {
                try
                {
                    switch (step.Action)
                    {
                        case "Wait":
                            // A non-numeric Value throws FormatException and is recorded as
                            // Failure; "-1" is Timeout.Infinite and blocks forever.
                            Thread.Sleep(int.Parse(step.Value));
                            break;
                        case "SendDtmf":
                            call.SendDtmf(step.Value);
                            break;
                        case "HangUp":
                            call.HangUp();
                            break;
                        default:
                            // A null Action also lands here, because a null string matches no
                            // case.
                            throw new StepFailedException(string.Format("Unknown action {0}", step.Action));
                    }
                    // Reached only when the action did not throw.
                    step.Result = ReturnCode.Success;
                }
                catch (Exception exc)
                {
                    // The exception is logged and swallowed; the loop moves on to the next step.
                    _Log.Error(string.Format("Step {0} {1} failed: {2}", step.Action, step.Value, exc.Message));
                    step.Result = ReturnCode.Failure;
                }
            }
        }

        public void HandleTransferEvent(object sender, EventArgs e)
        {
            // Other EventArgs types give null and are ignored. A later transfer overwrites an
            // earlier one.
            var transfer = e as TransferEventArgs;
            if (transfer != null)
                TransferredTo = transfer.Message.JustTheTransferDigits();
        }

        public bool DidScriptSucceed()
        {
            // Example: with every step Success and ExpectedTransfer "5678", the result is true if
            // TransferredTo is "5678" and false if it is null. A single step still NotRun makes it
            // false.
            return Steps.All(s => s.Result == ReturnCode.Success)
                && (string.IsNullOrEmpty(ExpectedTransfer) || ExpectedTransfer == TransferredTo);
        }
    }
}
