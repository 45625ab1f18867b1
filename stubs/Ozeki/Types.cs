// Stand-in for the SIP softphone SDK: the types, settings and interfaces that the harness
// and CallFlowScripting use. SoftPhone.cs holds the SIP user agent behind them.
using System;
using System.Collections.Generic;
using Ozeki.Media;
using Ozeki.Network;

namespace Ozeki.Common
{
    /// <summary>Stand-in of the SDK's licence server: it always refuses, and changes nothing.</summary>
    public class LicenseManager
    {
        public static readonly LicenseManager Instance = new LicenseManager();

        public bool SetLicense(string licenseId, string licenseKey)
        {
            return false;
        }
    }

    public enum LogLevel { Information, Important, Alert }

    /// <summary>The levels filter nothing here: every SIP message received is logged.</summary>
    public class LogConfig
    {
        public LogConfig(LogLevel level) { }

        public LogLevel CallLogLevel { get; set; }
        public LogLevel SIPLogLevel { get; set; }
    }

    public class LogEvent
    {
        public int EventCode { get; set; }
        public string Message { get; set; }
    }

    public interface ILogger
    {
        void Append(LogEvent logEvent);
    }

    /// <summary>Hands every SIP message received, once Open has run, to each attached logger.</summary>
    public static class Logger
    {
        private static readonly List<ILogger> _loggers = new List<ILogger>();
        private static bool _open;

        public static void Attach(ILogger logger, LogConfig config)
        {
            lock (_loggers) _loggers.Add(logger);
        }

        public static void Open()
        {
            _open = true;
        }

        internal static void Log(LogEvent logEvent)
        {
            if (!_open)
                return;
            ILogger[] loggers;
            lock (_loggers) loggers = _loggers.ToArray();
            foreach (var logger in loggers)
                logger.Append(logEvent);
        }
    }
}

namespace Ozeki.Media
{
    public enum CodecMediaType { Audio }

    /// <summary>
    /// This stub's VoIPEventArgs carries no data, unlike the SDK's, whose Item property holds the
    /// event's value.
    /// </summary>
    public class VoIPEventArgs<T> : EventArgs { }
}

namespace Ozeki.Network
{
    public enum NatTraversalMethod { None }

    /// <summary>No NAT traversal is done: the settings are taken and not used.</summary>
    public class NatConfiguration
    {
        public NatConfiguration(NatTraversalMethod method, string publicAddress, bool autoDetect) { }
    }
}

namespace Ozeki.VoIP
{
    public enum TransportType { Tcp }
    public enum SRTPMode { None }
    /// <summary>
    /// The SDK also has states for a registration or unregistration still in progress; this stub
    /// goes straight from the request to its outcome.
    /// </summary>
    public enum RegState { NotRegistered, RegistrationSucceeded, Error }
    public enum CallType { Call }
    /// <summary>
    /// Only three states here, so a refused, busy or failed call simply ends as Completed; the SDK
    /// reports such calls, and ringing and in-call ones, with states of their own.
    /// </summary>
    public enum CallState { Answered, Completed, RemoteHeld }
    public enum TransferState { }

    public class SIPAccount
    {
        public string RegisterName { get; set; }
        public string RegisterPassword { get; set; }
        public string DisplayName { get; set; }
        public string UserName { get; set; }
        public string DomainServerHost { get; set; }
    }

    public class PhoneLineConfiguration
    {
        public PhoneLineConfiguration(SIPAccount account)
        {
            SIPAccount = account;
        }

        public SIPAccount SIPAccount { get; private set; }
        public TransportType TransportType { get; set; }
        public NatConfiguration NatConfig { get; set; }
        public SRTPMode SRTPMode { get; set; }
    }

    public class DialParameters
    {
        public DialParameters(string dialedString)
        {
            DialedString = dialedString;
        }

        public string DialedString { get; private set; }
        public CallType CallType { get; set; }
    }

    public class CodecInfo
    {
        public string CodecName { get; set; }
        /// <summary>The RTP payload type.</summary>
        public int CodecType { get; set; }
        public CodecMediaType MediaType { get; set; }
        internal bool Enabled { get; set; }
    }

    public class CustomProperties : Dictionary<string, object>
    {
        public object Get(string key)
        {
            object value;
            return TryGetValue(key, out value) ? value : null;
        }
    }

    public class RegistrationStateChangedArgs : EventArgs
    {
        public RegState State { get; set; }
    }

    public class CallStateChangedArgs : EventArgs
    {
        public CallState State { get; set; }
    }

    public class InfoData { }

    public class SIPInfoResponse : EventArgs { }

    public interface ISoftPhone
    {
        IEnumerable<CodecInfo> Codecs { get; }
        void EnableCodec(int codecType);
        void DisableCodec(int codecType);
        IPhoneLine CreatePhoneLine(PhoneLineConfiguration config);
        void RegisterPhoneLine(IPhoneLine line);
        void UnregisterPhoneLine(IPhoneLine line);
        IPhoneCall CreateCallObject(IPhoneLine line, DialParameters dialParameters);
        void Close();
    }

    public interface IPhoneLine : IDisposable
    {
        RegState RegState { get; }
        event EventHandler<RegistrationStateChangedArgs> RegistrationStateChanged;
    }

    public interface IPhoneCall
    {
        string CallID { get; }
        DialParameters DialInfo { get; }
        CustomProperties CustomProperties { get; }
        event EventHandler<CallStateChangedArgs> CallStateChanged;
        event EventHandler<VoIPEventArgs<TransferState>> TransferStateChanged;
        event EventHandler<VoIPEventArgs<InfoData>> InfoDataReceived;
        event EventHandler<SIPInfoResponse> InfoResponseReceived;
        void Start();
        void HangUp();
        void SendDtmf(string digits);
    }
}
