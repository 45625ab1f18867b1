// Stand-in for the SIP softphone SDK: a small SIP user agent over TCP. Each phone line keeps
// one connection to its server, port 5060, for its registration and all its calls. There is
// no UDP, NAT traversal, SRTP, RTP media, authentication or incoming call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Ozeki.Common;
using Ozeki.Media;
using Sip;

namespace Ozeki.VoIP
{
    public static class SoftPhoneFactory
    {
        public static IPAddress GetLocalIP()
        {
            return Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        }

        /// <summary>The ports bound the RTP ports; the first is the one that SDP offers.</summary>
        public static ISoftPhone CreateSoftPhone(int minPort, int maxPort)
        {
            // maxPort is ignored here and minPort is the only media port ever offered, while the
            // SDK takes its media ports from anywhere in the given range.
            return new SoftPhone(null, minPort);
        }

        public static ISoftPhone CreateSoftPhone(IPAddress localAddress, int minPort, int maxPort)
        {
            return new SoftPhone(localAddress, minPort);
        }
    }

    internal class SoftPhone : ISoftPhone
    {
        private readonly List<CodecInfo> _codecs = new List<CodecInfo>
        {
            new CodecInfo { CodecName = "PCMU", CodecType = 0, MediaType = CodecMediaType.Audio, Enabled = true },
            new CodecInfo { CodecName = "PCMA", CodecType = 8, MediaType = CodecMediaType.Audio, Enabled = true },
            new CodecInfo { CodecName = "G722", CodecType = 9, MediaType = CodecMediaType.Audio, Enabled = true }
        };
        private readonly List<PhoneLine> _lines = new List<PhoneLine>();

        internal SoftPhone(IPAddress localAddress, int mediaPort)
        {
            LocalAddress = localAddress;
            MediaPort = mediaPort;
        }

        internal IPAddress LocalAddress { get; private set; }
        internal int MediaPort { get; private set; }
        public IEnumerable<CodecInfo> Codecs { get { return _codecs; } }

        internal IEnumerable<KeyValuePair<int, string>> EnabledCodecs
        {
            get { return _codecs.Where(c => c.Enabled).Select(c => new KeyValuePair<int, string>(c.CodecType, c.CodecName)); }
        }

        public void EnableCodec(int codecType)
        {
            _codecs.First(c => c.CodecType == codecType).Enabled = true;
        }

        public void DisableCodec(int codecType)
        {
            _codecs.First(c => c.CodecType == codecType).Enabled = false;
        }

        public IPhoneLine CreatePhoneLine(PhoneLineConfiguration config)
        {
            var line = new PhoneLine(this, config.SIPAccount);
            _lines.Add(line);
            return line;
        }

        public void RegisterPhoneLine(IPhoneLine line)
        {
            ((PhoneLine)line).Register();
        }

        public void UnregisterPhoneLine(IPhoneLine line)
        {
            ((PhoneLine)line).SendRegister(0);
        }

        public IPhoneCall CreateCallObject(IPhoneLine line, DialParameters dialParameters)
        {
            return new PhoneCall((PhoneLine)line, dialParameters);
        }

        public void Close()
        {
            _lines.ForEach(line => line.Dispose());
        }
    }

    internal class PhoneLine : IPhoneLine
    {
        private readonly ConcurrentDictionary<string, PhoneCall> _calls = new ConcurrentDictionary<string, PhoneCall>();
        private readonly string _registerCallId = Guid.NewGuid().ToString("N");
        private TcpClient _client;
        private Stream _stream;
        private int _cseq;
        private Task _events = Task.FromResult(0);

        internal PhoneLine(SoftPhone phone, SIPAccount account)
        {
            Phone = phone;
            Account = account;
        }

        internal SoftPhone Phone { get; private set; }
        internal SIPAccount Account { get; private set; }
        /// <summary>This side of the connection, as host:port, for Via and Contact.</summary>
        internal string LocalHost { get; private set; }
        internal IPAddress LocalAddress { get; private set; }
        internal string NameAddr { get { return string.Format("\"{0}\" <sip:{1}@{2}>", Account.DisplayName, Account.UserName, Account.DomainServerHost); } }
        internal string Contact { get { return string.Format("<sip:{0}@{1};transport=tcp>", Account.UserName, LocalHost); } }
        public RegState RegState { get; private set; }
        public event EventHandler<RegistrationStateChangedArgs> RegistrationStateChanged;

        internal void Register()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        internal void SendRegister(int expires)
        {
            var register = SipMessage.Request("REGISTER", "sip:" + Account.DomainServerHost, NameAddr + ";tag=" + _registerCallId.Substring(0, 8),
                NameAddr, _registerCallId, Interlocked.Increment(ref _cseq), LocalHost);
            register["Contact"] = Contact;
            register["Expires"] = expires.ToString();
            Send(register);
        }

        internal void Send(SipMessage message)
        {
            message.WriteTo(_stream);
        }

        internal void Add(PhoneCall call)
        {
            _calls[call.CallID] = call;
        }

        internal void Remove(PhoneCall call)
        {
            PhoneCall removed;
            _calls.TryRemove(call.CallID, out removed);
        }

        /// <summary>The reader thread: connects, registers, then reads until the connection closes.</summary>
        private void Run()
        {
            try
            {
                _client = Phone.LocalAddress == null ? new TcpClient() : new TcpClient(new IPEndPoint(Phone.LocalAddress, 0));
                _client.Connect(Account.DomainServerHost, 5060);
            }
            catch (SocketException)
            {
                SetState(RegState.Error);
                return;
            }
            _stream = _client.GetStream();
            var local = (IPEndPoint)_client.Client.LocalEndPoint;
            LocalAddress = local.Address;
            LocalHost = local.ToString();
            SendRegister(3600);
            try
            {
                var reader = new StreamReader(_stream);
                for (SipMessage message; (message = SipMessage.Read(reader)) != null;)
                    Receive(message);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            foreach (var call in _calls.Values)
                call.Complete();
        }

        private void Receive(SipMessage message)
        {
            Logger.Log(new LogEvent { EventCode = 30010, Message = message.ToString() });
            PhoneCall call;
            if (!message.IsRequest && message.CSeqMethod == "REGISTER")
            {
                if (message.StatusCode >= 200)
                    SetState(message.StatusCode >= 300 ? RegState.Error : message["Expires"] == "0" ? RegState.NotRegistered : RegState.RegistrationSucceeded);
            }
            else if (_calls.TryGetValue(message["Call-ID"], out call))
                call.Receive(message);
            else if (message.IsRequest && message.Method != "ACK")
                Send(message.Response(481, "Call/Transaction Does Not Exist"));
        }

        /// <summary>
        /// Call events run one at a time, in order, on pool threads and never on the reader
        /// thread, so that a handler that blocks does not stop SIP messages being read.
        /// </summary>
        internal void Raise(Action handler)
        {
            lock (_calls)
            {
                _events = _events.ContinueWith(t => handler());
            }
        }

        private void SetState(RegState state)
        {
            RegState = state;
            RegistrationStateChanged?.Invoke(this, new RegistrationStateChangedArgs { State = state });
        }

        public void Dispose()
        {
            _client?.Close();
        }
    }

    /// <summary>An outgoing call, whose events its line raises.</summary>
    internal class PhoneCall : IPhoneCall
    {
        private readonly PhoneLine _line;
        private readonly string _from;
        private string _to, _target;
        private int _cseq = 1, _completed;

        internal PhoneCall(PhoneLine line, DialParameters dialInfo)
        {
            _line = line;
            DialInfo = dialInfo;
            CallID = Guid.NewGuid().ToString("N");
            CustomProperties = new CustomProperties();
            _from = line.NameAddr + ";tag=" + CallID.Substring(0, 8);
            _target = string.Format("sip:{0}@{1}", dialInfo.DialedString, line.Account.DomainServerHost);
            _to = "<" + _target + ">";
        }

        public string CallID { get; private set; }
        public DialParameters DialInfo { get; private set; }
        public CustomProperties CustomProperties { get; private set; }
        public event EventHandler<CallStateChangedArgs> CallStateChanged;
        // Nothing raises these: the softphone starts no transfer and the server sends no INFO.
        public event EventHandler<VoIPEventArgs<TransferState>> TransferStateChanged { add { } remove { } }
        public event EventHandler<VoIPEventArgs<InfoData>> InfoDataReceived { add { } remove { } }
        public event EventHandler<SIPInfoResponse> InfoResponseReceived;

        /// <summary>Sends the INVITE, whose SDP offers the enabled audio codecs.</summary>
        public void Start()
        {
            _line.Add(this);
            var invite = Request("INVITE", 1);
            invite["Contact"] = _line.Contact;
            invite.Body = Sdp("sendrecv");
            _line.Send(invite);
        }

        public void HangUp()
        {
            _line.Send(Request("BYE", Interlocked.Increment(ref _cseq)));
            Complete();
        }

        /// <summary>Sends one INFO a digit.</summary>
        public void SendDtmf(string digits)
        {
            foreach (var digit in digits)
            {
                var info = Request("INFO", Interlocked.Increment(ref _cseq));
                info.Body = "Signal=" + digit + "\r\n";
                _line.Send(info);
            }
        }

        internal void Receive(SipMessage message)
        {
            if (!message.IsRequest)
            {
                if (message.CSeqMethod == "INFO")
                    _line.Raise(() => InfoResponseReceived?.Invoke(this, new SIPInfoResponse()));
                else if (message.CSeqMethod == "INVITE" && message.StatusCode >= 200)
                {
                    var answered = message.StatusCode < 300;
                    if (answered)
                    {
                        _to = message["To"];
                        _target = SipMessage.Uri(message["Contact"] ?? _target);
                    }
                    _line.Send(Request("ACK", 1));
                    if (answered)
                        Raise(CallState.Answered);
                    else
                        Complete();
                }
                return;
            }
            switch (message.Method)
            {
                case "ACK":
                    break;
                case "INVITE":
                    var held = message.Body.Contains("a=sendonly") || message.Body.Contains("a=inactive");
                    _line.Send(message.Response(200, "OK", Sdp(held ? "recvonly" : "sendrecv")));
                    if (held)
                        Raise(CallState.RemoteHeld);
                    break;
                case "REFER":
                    _line.Send(message.Response(202, "Accepted"));
                    break;
                case "BYE":
                    _line.Send(message.Response(200, "OK"));
                    Complete();
                    break;
                default:
                    _line.Send(message.Response(501, "Not Implemented"));
                    break;
            }
        }

        /// <summary>Raises Completed once, and forgets the call.</summary>
        internal void Complete()
        {
            if (Interlocked.Exchange(ref _completed, 1) == 1)
                return;
            _line.Remove(this);
            Raise(CallState.Completed);
        }

        private SipMessage Request(string method, int cseq)
        {
            return SipMessage.Request(method, _target, _from, _to, CallID, cseq, _line.LocalHost);
        }

        private string Sdp(string direction)
        {
            return SipMessage.Sdp(_line.LocalAddress.ToString(), _line.Phone.MediaPort, _line.Phone.EnabledCodecs, direction);
        }

        private void Raise(CallState state)
        {
            _line.Raise(() => CallStateChanged?.Invoke(this, new CallStateChangedArgs { State = state }));
        }

    }
}
