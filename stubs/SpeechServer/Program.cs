// Stand-in for the speech server that the harness calls: a SIP registrar over TCP on
// 127.0.0.1 with an IVR behind every dialled number. It answers each call (only the first
// --answer N; the rest get 486 Busy Here), takes the first DTMF digit as the menu choice, then
// transfers (--transfer-to DIGITS) or holds (--hold) the call, and hangs up --hangup-ms after
// the answer. It prints a line for each event.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Sip;

namespace SpeechServer
{
    class Program
    {
        static void Main(string[] args)
        {
            var server = new Server();
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": server.Port = int.Parse(args[++i]); break;
                    case "--hangup-ms": server.HangupMs = int.Parse(args[++i]); break;
                    case "--transfer-to": server.TransferTo = args[++i]; break;
                    case "--hold": server.Hold = true; break;
                    case "--answer": server.Answer = int.Parse(args[++i]); break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            var listener = new TcpListener(IPAddress.Loopback, server.Port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}", server.Port);
            while (true)
            {
                var stream = listener.AcceptTcpClient().GetStream();
                new Thread(() => server.Serve(stream)) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>A call in the server's own view: From is this side, To the caller.</summary>
    class Call
    {
        public string Id, From, To, Target, Sdp;
        public int CSeq = 1;
        public bool Acked, MenuChosen;
        private int _ended;

        public bool End()
        {
            return Interlocked.Exchange(ref _ended, 1) == 0;
        }
    }

    class Server
    {
        public int Port = 5060, HangupMs = 1000, Answer = int.MaxValue;
        public string TransferTo;
        public bool Hold;

        private string Host { get { return "127.0.0.1:" + Port; } }

        public void Serve(Stream stream)
        {
            var calls = new Dictionary<string, Call>();
            var reader = new StreamReader(stream);
            try
            {
                for (SipMessage message; (message = SipMessage.Read(reader)) != null;)
                    Handle(message, stream, calls);
            }
            catch (IOException) { }
        }

        private void Handle(SipMessage m, Stream stream, Dictionary<string, Call> calls)
        {
            Call call;
            calls.TryGetValue(m["Call-ID"], out call);
            if (!m.IsRequest)
            {
                // Only the 200 to this side's re-INVITE needs an answer: its ACK.
                if (call != null && m.CSeqMethod == "INVITE" && m.StatusCode == 200)
                    Request(call, "ACK", int.Parse(m["CSeq"].Split(' ')[0])).WriteTo(stream);
                return;
            }
            switch (m.Method)
            {
                case "REGISTER":
                    var registered = m.Response(200, "OK");
                    registered["Contact"] = m["Contact"];
                    registered["Expires"] = m["Expires"];
                    registered.WriteTo(stream);
                    Console.WriteLine("Registered {0}", SipMessage.Uri(m["To"]));
                    break;
                case "INVITE":
                    m.Response(100, "Trying").WriteTo(stream);
                    var codec = Regex.Match(m.Body, @"a=rtpmap:(\d+) (PCMU|PCMA)/");
                    if (!codec.Success)
                    {
                        m.Response(488, "Not Acceptable Here").WriteTo(stream);
                        break;
                    }
                    if (Interlocked.Decrement(ref Answer) < 0)
                    {
                        m.Response(486, "Busy Here").WriteTo(stream);
                        Console.WriteLine("Busy {0}", m["Call-ID"]);
                        break;
                    }
                    call = new Call { Id = m["Call-ID"], From = m["To"] + ";tag=" + Guid.NewGuid().ToString("N").Substring(0, 8), To = m["From"], Target = SipMessage.Uri(m["Contact"]) };
                    call.Sdp = SipMessage.Sdp("127.0.0.1", 30000, new[] { new KeyValuePair<int, string>(int.Parse(codec.Groups[1].Value), codec.Groups[2].Value) }, "sendrecv");
                    calls[call.Id] = call;
                    foreach (var response in new[] { m.Response(180, "Ringing"), m.Response(200, "OK", call.Sdp) })
                    {
                        response["To"] = call.From;
                        response["Contact"] = "<" + SipMessage.Uri(call.From) + ">";
                        response.WriteTo(stream);
                    }
                    Console.WriteLine("Answered {0} with {1}", call.Id, codec.Groups[2].Value);
                    break;
                case "ACK":
                    if (call != null && !call.Acked)
                    {
                        call.Acked = true;
                        Task.Delay(HangupMs).ContinueWith(t => HangUp(call, stream));
                    }
                    break;
                case "INFO":
                    m.Response(200, "OK").WriteTo(stream);
                    Console.WriteLine("DTMF {0} {1}", Regex.Match(m.Body, @"Signal=\s*(\S)").Groups[1].Value, m["Call-ID"]);
                    if (call != null && !call.MenuChosen)
                    {
                        call.MenuChosen = true;
                        if (TransferTo != null)
                        {
                            var refer = Request(call, "REFER", Interlocked.Increment(ref call.CSeq));
                            refer["Refer-To"] = string.Format("<sip:{0}@127.0.0.1>", TransferTo);
                            refer.WriteTo(stream);
                            Console.WriteLine("REFER to {0} {1}", TransferTo, call.Id);
                        }
                        if (Hold)
                        {
                            var hold = Request(call, "INVITE", Interlocked.Increment(ref call.CSeq));
                            hold.Body = call.Sdp.Replace("a=sendrecv", "a=sendonly");
                            hold.WriteTo(stream);
                            Console.WriteLine("Hold {0}", call.Id);
                        }
                    }
                    break;
                case "BYE":
                    m.Response(200, "OK").WriteTo(stream);
                    if (call != null && call.End())
                        Console.WriteLine("BYE from caller {0}", call.Id);
                    break;
                default:
                    m.Response(501, "Not Implemented").WriteTo(stream);
                    break;
            }
        }

        private void HangUp(Call call, Stream stream)
        {
            if (!call.End())
                return;
            try
            {
                Request(call, "BYE", Interlocked.Increment(ref call.CSeq)).WriteTo(stream);
                Console.WriteLine("BYE sent {0}", call.Id);
            }
            catch (IOException) { }
        }

        private SipMessage Request(Call call, string method, int cseq)
        {
            var request = SipMessage.Request(method, call.Target, call.From, call.To, call.Id, cseq, Host);
            request["Contact"] = "<" + SipMessage.Uri(call.From) + ">";
            return request;
        }
    }
}
