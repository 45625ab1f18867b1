using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using log4net;
using log4net.Config;
using NDesk.Options;
using Ozeki.VoIP;
using Ozeki.Network;
using TransportType = Ozeki.VoIP.TransportType;
using Ozeki.Common;
using System.Configuration;
using System.ComponentModel;
using CallFlowScripting.Events;
using CallFlowScripting;
using CallFlowScripting.Exceptions;

namespace TestHarnessConsole
{
    class Program
    {
        const uint ENABLE_EXTENDED_FLAGS = 0x0080;

        [DllImport("kernel32.dll")]
        public static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);
      
        /// <summary>
        /// Exit codes depend on the mode. Without -w it returns the runner's code, or 3 if the
        /// runner throws. With -w it returns 3 when any call failed and 1 otherwise, whatever the
        /// runner returned.
        /// </summary>
        static int Main(string[] args)
        {
            // Prevent Console window from being frozen when clicked in Windows
            SetConsoleMode(Process.GetCurrentProcess().MainWindowHandle, ENABLE_EXTENDED_FLAGS);

            XmlConfigurator.Configure();
            Ozeki.Common.LicenseManager.Instance.SetLicense("<OZEKI_LICENSE_ID>", "<OZEKI_LICENSE_KEY>");

            string ServerAddress = "127.0.0.1";
            string SipAccountName = "1009";
            string SipAccountPassword = "<SIP_ACCOUNT_PASSWORD>";
            string DialNumber = "1234";

            int OriginalConcurrentCalls=4;
            int maxCalls = 24;
            int totalCalls = 20;
            int exitCode = 0;

            int RegistrationWaitTime = 60;
            bool show_help = false;
            bool wait = false;
            string ScriptFile="";
            int MaxWaitTime=300;
            int waitPerCall=100;
            int waitPerCallBlock=2000;

            var p = new OptionSet() {
                {"ss=|sipserveraddress=", "Speech Server Address", v => ServerAddress = v},
                {"ssa=|sipaccountname=",  "Sip Account Name", v => SipAccountName = v},
                {"pw=|sipaccountpassword=", "Sip Account Password", v => SipAccountPassword = v},
                {"dn=|dialnumber=", "Dial Number", v => DialNumber = v},
                {"mc=|maxcalls=","Max Concurrent Calls",v=> maxCalls=int.Parse(v)},
                {"tc=|totalcalls=","Total Calls To Make",v=> totalCalls=int.Parse(v)},
                {"cb=|callblock=", "Calls to make per interval", v => OriginalConcurrentCalls = int.Parse(v)},
                {"rw=|regwait=",  "Total time to wait for registration to succeeded", v =>RegistrationWaitTime=int.Parse(v)},
                {"mwt=|maxwaittime=",  "Total time in seconds to allow calls to complete before marking them as failed. (Defaults to 300 seconds)", v =>MaxWaitTime=int.Parse(v)},
                {"wpc=|waitpercall=",  "Amount of time in millseconds to wait between each call (Defaults to 500= 1/2 a second)", v =>waitPerCall=int.Parse(v) },
                {"wpcb=|waitpercallblock=",  "Amount of time in millseconds to wait between each set of call blocks (Defaults to 2000= 2 seconds)", v =>waitPerCallBlock=int.Parse(v) },
                {"sf=|scriptfile=","Script File",v=>ScriptFile=v},
                {"w|wait", "Don't close window", v => wait = v != null },
                {"h|help",  "show this message", v => show_help = v != null },

            };

            try
            {
                // If parsing stops at a bad value, options assigned before it keep their new
                // values and the rest keep the defaults above.
                p.Parse(args);
            }
            catch (Exception exc)
            {
                Console.WriteLine("Invalid Arguments");
            }

            if (show_help)
            {
                ShowHelp(p);
                Console.WriteLine("Hit enter to exit");
                Console.ReadLine();

                // Help exits with 10 before any SIP work starts.
                return 10;
            }

            SIPAccount sa = new SIPAccount
            {
                RegisterName = SipAccountName,
                RegisterPassword = SipAccountPassword,
                DisplayName = SipAccountName,
                UserName = SipAccountName,
                DomainServerHost = ServerAddress
            };

            var TestRunner = new TestRunner();
            if (!wait)
            {
                try
                {
                    exitCode = TestRunner.RunTestCalls(MaxWaitTime, ScriptFile, sa, RegistrationWaitTime,
                        OriginalConcurrentCalls,
                        totalCalls, maxCalls, waitPerCallBlock, waitPerCall, DialNumber);
                }
                catch(Exception exc)
                {
                    Console.WriteLine(exc);
                    exitCode = 3;
                }
            }
            else
            {
                TestRunner.RunTestCalls(MaxWaitTime, ScriptFile, sa, RegistrationWaitTime,
                                OriginalConcurrentCalls,
                                totalCalls, maxCalls, waitPerCallBlock, waitPerCall, DialNumber);
                // In wait mode the return value of RunTestCalls is ignored and the result comes
                // only from FailureCount.
                if (TestRunner.wrapper.FailureCount > 0)
                {
                    // Show final Stats
                    TestRunner.ShowStats(TestRunner.callsMade, totalCalls, OriginalConcurrentCalls, TestRunner.wrapper);

                    Console.WriteLine(string.Format("Process completed with {0} failures", TestRunner.wrapper.FailureCount));
                    Console.ReadLine();
                    return 3;
                }

                // Show final Stats
                TestRunner.ShowStats(TestRunner.callsMade, totalCalls, OriginalConcurrentCalls, TestRunner.wrapper);

                Console.WriteLine("Process completed. Successfully.... Hit enter to exit");

                Console.ReadLine();
                return 1;
            }
            return exitCode;
        }

        static void ShowHelp(OptionSet p)
        {
            Console.WriteLine("Options:");
            p.WriteOptionDescriptions(Console.Out);
        }

    }

    /// <summary>
    /// Drives one test run: it registers the account, places calls in blocks until TotalCalls is
    /// reached, then waits for every call to complete.
    /// </summary>
    public class TestRunner
    {
        public enum ExitCode : int
        {
            Success = 0,
            InvalidRegistration = 1,
            CallTimeOut = 2,
            UnknownError = 10
        }
        public SoftphoneWrapper wrapper { get; set; }
        public ReturnCode returnCode { get; set; }
        private int LastETACallCount { get; set; }
        private DateTime LastETA { get; set; }

        public int callsMade { get; set; }


        public int RunTestCalls(int MaxWaitTime, string ScriptFile, SIPAccount sa, int RegistrationWaitTime, int ConcurrentCalls, int TotalCalls, int MaxCalls, int waitPerCallBlock, int waitPerCall, string DialNumber)
        {
            // State is reset here so that callsMade and the wrapper can be read by the caller
            // after the run.
            callsMade = 0;
            wrapper = new SoftphoneWrapper();
            wrapper.InitSoftphone(false);
            wrapper.MaxWaitTime = MaxWaitTime;
            if (!string.IsNullOrEmpty(ScriptFile))
            {
                wrapper.ScriptFile = ScriptFile;
            }
            // The line uses TCP with no NAT traversal and no SRTP. It must exist before Register,
            // which subscribes to its registration events.
            wrapper.AddPhoneLine(sa, TransportType.Tcp, NatConfig(), SRTPMode.None);
            Console.WriteLine("Registering Account {0} to {1} SIP Server", sa.UserName, sa.DomainServerHost);
            wrapper.Register();
            
            int registrationWait;
            // Polls once a second until the registration event sets the flag, so
            // RegistrationWaitTime is roughly a number of seconds.
            for (registrationWait = 0; wrapper.registered == false && registrationWait < RegistrationWaitTime; registrationWait++)
            {
                System.Threading.Thread.Sleep(1000);
            }
            if (!wrapper.registered)
            {
                Console.WriteLine("Registration Attempt Failed");
                Console.WriteLine("TestHarness will now Exit");
                Console.ReadLine();
                return (int)ExitCode.InvalidRegistration;
            }

            int currentConcurrentCalls = ConcurrentCalls;
            try
            {
                while (TotalCalls > callsMade)
                {

                    try
                    {
                        // The block is reduced only when it would exceed the free slots. For
                        // example, with MaxCalls 24, 22 calls active and a block of 4, only 2
                        // calls are placed. If 3 calls were still to be made, it would go to 2, or
                        // 1 if only 1 remained.
                        if (ConcurrentCalls > (MaxCalls - wrapper.PhoneCalls.Count))
                        {
                            currentConcurrentCalls = (MaxCalls - wrapper.PhoneCalls.Count);
                            if ((TotalCalls - callsMade) < currentConcurrentCalls)
                            {
                                currentConcurrentCalls = (TotalCalls - callsMade);
                            }
                        }
                        else
                        {
                            currentConcurrentCalls = ConcurrentCalls;
                        }

                        for (var i = 0; i < currentConcurrentCalls; i++)
                        {
                            wrapper.PlaceCall(DialNumber);
                            callsMade++;
                            Console.WriteLine(string.Format("Placing Call to {0}, Current Call(s):{1}, TotalCallsMade:{2}/{3} CurrentTime {4}", DialNumber, wrapper.PhoneCalls.Count, callsMade, TotalCalls, DateTime.Now.ToString("HH:mm:ss")));
                            System.Threading.Thread.Sleep(waitPerCall);
                            // Stops partway through a block once the total is reached, because the
                            // block size is not clamped to the remaining count when it fits under
                            // MaxCalls.
                            if (callsMade == TotalCalls)
                            {
                                Console.WriteLine("Breaking the loop");
                                break;
                            }
                        }
                        // Restores the configured block size so that the next pass recalculates it
                        // from the free slots.
                        currentConcurrentCalls = ConcurrentCalls;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }

                    // The pause between blocks happens even after a failed block, which gives
                    // calls time to finish and free slots.
                    System.Threading.Thread.Sleep(waitPerCallBlock);
                    ShowStats(callsMade, TotalCalls, ConcurrentCalls, wrapper);

                }
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
            }
            Console.WriteLine("Finished Placing Calls {0}",callsMade);
            // Calls leave PhoneCalls only when they reach Completed, so this loop lasts until
            // every placed call has ended.
            while (wrapper.PhoneCalls.Count > 0)
            {
                ShowStats(callsMade, TotalCalls, ConcurrentCalls, wrapper);
                System.Threading.Thread.Sleep(1000);
            }

            // The transfer handler is removed only after all calls are done, because scripts may
            // still receive transfers until then.
            wrapper.DetachHandlers();

            if ( wrapper.FailureCount > 0)
            {
                return (int)ExitCode.CallTimeOut;
            }


            return (int)ExitCode.Success;

        }

        public void ShowStats(int callsMade, int totalCalls, int ConcurrentCalls, SoftphoneWrapper wrapper)
        {
            Console.WriteLine("\n");
            Console.WriteLine("--------------------------------------------------------------");

            Console.WriteLine("There are currently {0} call(s) in progress", wrapper.PhoneCalls.Count);
            Console.WriteLine("Total CallCount: {0} | Success Count: {1} Failure Count: {2} Last Call Took {3} Est Completion Time {4}",
                callsMade, wrapper.SuccessCount, wrapper.FailureCount, wrapper.AvgCallDuration, GetETA(wrapper.AvgCallDuration, callsMade, totalCalls, ConcurrentCalls));
            Console.WriteLine("Current Time {0}", DateTime.Now.ToString("HH:mm:ss"));
            Console.WriteLine("--------------------------------------------------------------");
        }
        private string GetETA(TimeSpan lastCall, int callsMade, int totalCalls, int concurrentCalls)
        {
            // Without a single finished call there is no duration to project from.
            if (wrapper.SuccessCount == 0 && wrapper.FailureCount == 0)
            { return "N\\A"; }

            // The estimate is recomputed only when the finished-call count changes, so repeated
            // stats lines show a stable time.
            if (LastETACallCount == (wrapper.SuccessCount + wrapper.FailureCount))
            {
                return LastETA.ToString("HH:mm:ss");
            }

            // This counts remaining blocks with integer division. For example, total 20, made 12
            // and block 4 give 2 blocks. With a last call of 30 s, the estimate is 60 s from now.
            var remaining = (totalCalls - callsMade) / concurrentCalls;
            var ms = lastCall.TotalMilliseconds * remaining;
            LastETACallCount = (wrapper.SuccessCount + wrapper.FailureCount);
            LastETA = DateTime.Now.AddMilliseconds(ms);

            return LastETA.ToString("HH:mm:ss");
        }

        private static NatConfiguration NatConfig()
        {
            return new NatConfiguration(NatTraversalMethod.None, String.Empty, false);
        }

    }

    /// <summary>
    /// Owns the softphone and the phone line, tracks live calls and their scripts, and counts
    /// successes and failures as calls complete. It also receives the SDK's log through Append.
    /// </summary>
    public class SoftphoneWrapper : INotifyPropertyChanged, ILogger
    {
        /// <summary>
        /// Guards PhoneCalls and the counts, which are changed from the placing thread and from SDK
        /// call-state callbacks.
        /// </summary>
        private object _sync;
        public readonly ILog _Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public SoftphoneWrapper()
        {
            PhoneCalls = new List<IPhoneCall>();
            CallScripts = new ConcurrentDictionary<IPhoneCall, CallScript>();
            _sync = new object();
            registered = false;
        }

        private ISoftPhone _softPhone { get; set; }

        public IPhoneLine PhoneLine { get; set; }
        public bool registered { get; set; }

        public int MaxWaitTime { get; set; }
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        public TimeSpan AvgCallDuration { get; set; }

        public List<IPhoneCall> PhoneCalls { get; private set; }
        public ConcurrentDictionary<IPhoneCall, CallScript> CallScripts { get; set; }

        public event EventHandler<EventArgs> TransferRequested;

        public string ScriptFile { get; set; }
     
        public void Register()
        {
            PhoneLine.RegistrationStateChanged += RegistrationStateChanged;
            _softPhone.RegisterPhoneLine(PhoneLine);
            // Attaching this object as the SDK logger makes every SDK log event pass through
            // Append, which is where transfer requests are detected.
            Logger.Attach(this, new LogConfig(LogLevel.Information) { CallLogLevel = LogLevel.Alert, SIPLogLevel = LogLevel.Important});
            Logger.Open();
        }

        public void Dispose()
        {
            lock (_sync)
            {
                PhoneCalls.Clear();
                // The line is disposed only if it is registered; the softphone is closed in either
                // case.
                if (PhoneLine.RegState == RegState.RegistrationSucceeded)
                {
                    PhoneLine.Dispose();
                }
                _softPhone.Close();
            }
        }

        public void PlaceCall(string dialNumber)
        {
            if (string.IsNullOrEmpty(dialNumber))
                return;
            var parameters = new DialParameters(dialNumber) { CallType = CallType.Call };
            IPhoneCall call = _softPhone.CreateCallObject(PhoneLine, parameters);
            
            // StartTime is read back on Completed to work out the call's duration.
            call.CustomProperties.Add("StartTime", DateTime.Now);
            StartCall(call);
        }

        private void StartCall(IPhoneCall call)
        {
            if (call == null)
                return;
            SubscribeToCallEvents(call);
            // The call is added to PhoneCalls only after Start. Events are subscribed first so
            // that no state change is missed.
            call.Start();
            lock (_sync)
            {
                PhoneCalls.Add(call);
            }
        }
        private void SubscribeToCallEvents(IPhoneCall call)
        {
            if (call == null)
                return;
            call.CallStateChanged += Call_CallStateChanged;
            call.TransferStateChanged += Transfer_CallStateChanged;
            call.InfoDataReceived += InfoDataRecieved;
            call.InfoResponseReceived += InfoDataResponse;
        }

        private void UnSubscribeToCallEvents(IPhoneCall call)
        {
            if (call == null)
                return;
            call.CallStateChanged -= Call_CallStateChanged;
            call.TransferStateChanged -= Transfer_CallStateChanged;
            call.InfoDataReceived -= InfoDataRecieved;
            call.InfoResponseReceived -= InfoDataResponse;
        }

        private void InfoDataResponse(object sender, SIPInfoResponse e)
        {
            _Log.Info("InfoDataResponse event captured");
        }

        private void InfoDataRecieved(object sender, Ozeki.Media.VoIPEventArgs<InfoData> e)
        {
            _Log.Info("InfoDataRecieved event captured");
        }

        private void Transfer_CallStateChanged(object sender, Ozeki.Media.VoIPEventArgs<TransferState> e)
        {
            _Log.Info("Transfer_CallStateChanged event captured");
        }

        void Call_CallStateChanged(object sender, CallStateChangedArgs e)
        {
            var call = sender as IPhoneCall;

            if (call == null)
                return;
            var state = e.State;
            switch (state)
            {
                case CallState.Answered:
                    // A script is started only for answered calls, so calls that are never
                    // answered have no CallScripts entry.
                    _Log.Info($"Call has been answered DialedNumber:{call.DialInfo.DialedString} SessionID:{call.CallID} StartTime: {call.CustomProperties.Get("StartTime"):HH:mm:ss}");

                    if (!string.IsNullOrEmpty(ScriptFile))
                    {
                        var scriptPath = ReturnAbsScriptPath(ScriptFile);
                        var answeredEvent = new AnsweredEventArgs { Call = call, ScriptPath = scriptPath };
                        HandleNewCallAnswered(answeredEvent);
                    }
                    break;
                case CallState.Completed:
                    var completed = DateTime.Now;
                    // The default start is 100 years back. If StartTime cannot be read, the
                    // duration is huge and the call counts as a failure in the no-script branch
                    // below.
                    var start = DateTime.Now.AddYears(-100);
                    call.CustomProperties.Add("EndTime", completed);
                    try
                    {
                        // StartTime was stored as a DateTime and is turned back into one through
                        // its string form.
                        start = DateTime.Parse(call.CustomProperties.Get("StartTime").ToString());
                    }
                    catch (Exception exc)
                    {
                        _Log.Warn("Could Not determine start time");
                    }
                    _Log.Info($"Call has been completed DialedNumber:{call.DialInfo.DialedString} SessionID:{call.CallID} StartTime: {call.CustomProperties.Get("StartTime"):HH:mm:ss} EndTime: {completed:HH:mm:ss}");


                    lock (_sync)
                    {
                        PhoneCalls.Remove(call);
                    }

                    // When this call has a script entry, its result comes from its own script,
                    // and AvgCallDuration holds only the duration of this call.
                    if (CallScripts.ContainsKey(call))
                    {
                        var completedEvent = new CompletedCallEvent { Call = call, script = CallScripts[call] };
                        HandleCompletedCall(completedEvent);
                        // The same script is checked again after it has been serialized, so the
                        // file name and the count agree.
                        if (CallScripts[call]?.DidScriptSucceed() == true)
                        {
                            lock (_sync) { SuccessCount++; }
                        }
                        else
                        {
                            lock (_sync) { FailureCount++; }
                        }

                        AvgCallDuration = completed - start;
                    }
                    else
                    {
                        // Without scripts, success means only that the call ended within
                        // MaxWaitTime seconds.
                        var duration = completed - start;
                        if (duration.TotalSeconds > MaxWaitTime)
                        {
                            lock (_sync) { FailureCount++; }
                        }
                        else
                        {
                            lock (_sync) { SuccessCount++; }
                        }
                        AvgCallDuration = duration;
                    }
                    CallScript outCallScript;
                    // TryRemove tolerates a call that never had a script entry.
                    CallScripts.TryRemove(call, out outCallScript);
                    try
                    {
                        UnSubscribeToCallEvents(call);
                    }
                    catch (Exception ex)
                    {
                        _Log.Error(string.Format("Exception handling completed call {0}", ex.Message));
                    }
                    break;
                case CallState.RemoteHeld:
                    // When the far end holds the call, its script is run again on the same call,
                    // matched by CallID.
                    var reference = CallScripts.FirstOrDefault(t => t.Key.CallID == call.CallID).Value;
                    if (reference != null)
                    {
                        reference.RunScript(call);
                    }

                    break;

            }
        }

        public IPhoneLine AddPhoneLine(SIPAccount account, TransportType transportType, NatConfiguration natConfig, SRTPMode srtpMode)
        {
            var config = new PhoneLineConfiguration(account)
                             {
                                 TransportType = transportType,
                                 NatConfig = natConfig,
                                 SRTPMode = srtpMode
                             };

            return AddPhoneLine(config);
        }

        private IPhoneLine AddPhoneLine(PhoneLineConfiguration config)
        {
            PhoneLine = _softPhone.CreatePhoneLine(config);

            return PhoneLine;

        }


        /// <summary>
        /// Any state other than success is only logged, so the registered flag never goes back to
        /// false.
        /// </summary>
        void RegistrationStateChanged(object sender, RegistrationStateChangedArgs e)
        {
            if (e.State == RegState.RegistrationSucceeded)
            {
                registered = true;
                _Log.Info(string.Format("Phone line has been registered. {0}", e.State));
            }
            else
            {
                _Log.Info(string.Format("Phone Line Status Change {0}", e.State));

            }
        }


        public void InitSoftphone(bool useFixIP)
        {
            var localIP = SoftPhoneFactory.GetLocalIP();
            // These bound the softphone's media ports.
            int minPort = 20000, maxPort = 20500;

            // On re-initialisation, the old line is unregistered and the old softphone closed
            // before a new one is created.
            if (_softPhone != null)
            {
                if (PhoneLine.RegState == RegState.RegistrationSucceeded)
                    _softPhone.UnregisterPhoneLine(PhoneLine);
                _softPhone.Close();
            }
            if (localIP != null && useFixIP)
            {
                _softPhone = SoftPhoneFactory.CreateSoftPhone(localIP, minPort, maxPort);
            }
            else
            {
                _softPhone = SoftPhoneFactory.CreateSoftPhone(minPort, maxPort);
            }

            EnableDefaultCodecs(_softPhone);
        }

        private void EnableDefaultCodecs(ISoftPhone softPhone)
        {
            // SupportedCodecs is a comma-separated appSetting. Names are compared exactly, without
            // trimming, against the SDK codec names. Audio codecs not listed are disabled.
            var supportedCodecs = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["SupportedCodecs"].Value.Split(',');

            foreach (var codec in softPhone.Codecs.Where(c => c.MediaType == Ozeki.Media.CodecMediaType.Audio))
            {
                if (supportedCodecs.Contains(codec.CodecName))
                {
                    softPhone.EnableCodec(codec.CodecType);
                }
                else
                {
                    softPhone.DisableCodec(codec.CodecType);
                }
            }
        }
        public void HandleCompletedCall(CompletedCallEvent e)
        {

            // Each completed scripted call writes Results\Success_<CallID>.xml or
            // Results\Failed_<CallID>.xml under the working directory.
            var outPutPath = Directory.GetCurrentDirectory() + "\\Results\\";
            if (!Directory.Exists(outPutPath))
            {
                Directory.CreateDirectory(outPutPath);
            }
            var success = (e.script?.DidScriptSucceed() == true) ? "Success_" : "Failed_";
            CallScript.SerializeScript(e.script, string.Format("{0}{1}{2}.xml", outPutPath, success, e.Call.CallID));
        }

        public void HandleNewCallAnswered(AnsweredEventArgs e)
        {
            // The script runs on its own thread so that the SDK callback returns straight away.
            // The thread is a background thread, so it does not keep the process alive. The thread
            // is named after the CallID.
            var t = new Thread(new ParameterizedThreadStart(ProcessNewCallAnswered));


            t.Name = e.Call.CallID;
            t.IsBackground = true;
            t.Start(e);

        }
        private void ProcessNewCallAnswered(object obj)
        {
            AnsweredEventArgs e = (AnsweredEventArgs)obj;

            var callScript = CallScript.DeserializeScript(e.ScriptPath);
            // The script is stored against the call before it runs, so Completed and RemoteHeld
            // can find it.
            CallScripts.TryAdd(e.Call, callScript);
            if (callScript == null)
                return;
            // The handler is added only when there are no subscribers, so one wrapper-level
            // handler serves every call.
            lock (_sync) { if (TransferRequested == null) { TransferRequested += HandleTransferEvent; } }

            callScript.RunScript(e.Call);
        }

        public void HandleTransferEvent(object sender, EventArgs e)
        {
            var message = e as TransferEventArgs;
            if (message == null)
                return;
            try
            {
                // The REFER is routed to the script whose call has the CallID parsed from the SIP
                // message. If no script matches, the default entry has a null Value and nothing
                // happens.
                var reference = CallScripts.FirstOrDefault(t => t.Key.CallID == message.Message.JustTheCallId());
                if (reference.Value != null)
                {
                    reference.Value.HandleTransferEvent(sender, e);
                }

            }
            catch (Exception exc)
            {
                _Log.Info(string.Format("Could not locate CallScript for New TranferEvent Received. {0}", exc.Message));
            }

        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Append(LogEvent logEvent)
        {
            if (logEvent.EventCode == 70061)
            {
                _Log.Info("TRANFERRING");
            }
            else if (logEvent.EventCode == 30010)
            {
                // Only log events with this code that carry a Refer-To header are treated as
                // transfer requests.
                if (logEvent.Message.Contains("Refer-To:"))
                {
                    _Log.Info($"Found a SIP REFER Message {logEvent.Message}");

                    var requestMessage = TransferMessage.ParseSIPMessage(logEvent.Message);

                    _Log.Info($"Found a number transferring to {requestMessage.JustTheTransferDigits()}");
                    var transferEvent = new TransferEventArgs { Message = requestMessage };

                    // Raised on the SDK logging thread; subscribers run on that thread.
                    TransferRequested?.Invoke(this, transferEvent);
                }
                _Log.Info("SIP TRANSFER?");
                _Log.Info($"New 30010 EventCode {logEvent.Message}");
            }
            _Log.Info($"New MessageLog {logEvent.Message} EventCode {logEvent.EventCode}");
        }

        private string ReturnAbsScriptPath(string path)
        {
            if (path == null)
                return null;

            // This handles relative paths and paths rooted without a drive. With a working
            // directory of C:\run, "\s\a.xml" becomes C:\s\a.xml and "a.xml" becomes C:\run\a.xml.
            if (!Path.IsPathRooted(path) || "\\".Equals(Path.GetPathRoot(path)))
            {
                var workingPath = System.IO.Directory.GetCurrentDirectory();
                if (path.StartsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    path = Path.Combine(Path.GetPathRoot(workingPath),
                    path.TrimStart(Path.DirectorySeparatorChar));
                }
                else
                {
                    path = Path.Combine(workingPath, path);
                }
            }
            return Path.GetFullPath(path);
        }

        public void DetachHandlers()
        {
            TransferRequested -= HandleTransferEvent;
        }
    }
}
