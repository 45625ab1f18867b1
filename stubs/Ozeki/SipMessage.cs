// Stand-in: SIP message parsing and formatting for the replacement SIP SDK (stubs/Ozeki)
// and the SIP server stand-in (stubs/SpeechServer), which both compile this one file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Sip
{
    internal class SipMessage
    {
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();

        public SipMessage(string startLine, string body = "")
        {
            StartLine = startLine;
            Body = body;
        }

        public string StartLine { get; private set; }
        public string Body { get; set; }
        public bool IsRequest { get { return !StartLine.StartsWith("SIP/"); } }
        public string Method { get { return StartLine.Split(' ')[0]; } }
        public int StatusCode { get { return int.Parse(StartLine.Split(' ')[1]); } }
        public string CSeqMethod { get { return this["CSeq"].Split(' ')[1]; } }

        /// <summary>The first header of that name, or null; setting it replaces it or adds it.</summary>
        public string this[string name]
        {
            get { return _headers.Where(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault(); }
            set
            {
                var i = _headers.FindIndex(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (i < 0) _headers.Add(new KeyValuePair<string, string>(name, value));
                else _headers[i] = new KeyValuePair<string, string>(name, value);
            }
        }

        public static SipMessage Request(string method, string uri, string from, string to, string callId, int cseq, string host)
        {
            var m = new SipMessage(string.Format("{0} {1} SIP/2.0", method, uri));
            m["Via"] = string.Format("SIP/2.0/TCP {0};branch=z9hG4bK{1:N}", host, Guid.NewGuid());
            m["Max-Forwards"] = "70";
            m["From"] = from;
            m["To"] = to;
            m["Call-ID"] = callId;
            m["CSeq"] = cseq + " " + method;
            return m;
        }

        public SipMessage Response(int code, string reason, string body = "")
        {
            var m = new SipMessage(string.Format("SIP/2.0 {0} {1}", code, reason), body);
            foreach (var name in new[] { "Via", "From", "To", "Call-ID", "CSeq" })
                m[name] = this[name];
            return m;
        }

        /// <summary>The URI inside a name-addr header value such as "Bob" &lt;sip:1@host&gt;;tag=1.</summary>
        public static string Uri(string nameAddr)
        {
            var start = nameAddr.IndexOf('<');
            return start < 0 ? nameAddr.Split(';')[0].Trim() : nameAddr.Substring(start + 1, nameAddr.IndexOf('>') - start - 1);
        }

        public static string Sdp(string address, int port, IEnumerable<KeyValuePair<int, string>> codecs, string direction)
        {
            var sdp = new StringBuilder();
            sdp.AppendFormat("v=0\r\no=- {0} 1 IN IP4 {1}\r\ns=-\r\nc=IN IP4 {1}\r\nt=0 0\r\n", Environment.TickCount & int.MaxValue, address);
            sdp.AppendFormat("m=audio {0} RTP/AVP {1}\r\n", port, string.Join(" ", codecs.Select(c => c.Key)));
            foreach (var c in codecs)
                sdp.AppendFormat("a=rtpmap:{0} {1}/8000\r\n", c.Key, c.Value);
            return sdp.Append("a=").Append(direction).Append("\r\n").ToString();
        }

        /// <summary>Reads one message, or gives null when the connection has closed.</summary>
        public static SipMessage Read(TextReader reader)
        {
            string line;
            do
            {
                line = reader.ReadLine();
                if (line == null) return null;
            } while (line.Length == 0);
            var m = new SipMessage(line);
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            {
                var colon = line.IndexOf(':');
                m._headers.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
            }
            var body = new char[int.Parse(m["Content-Length"] ?? "0")];
            for (int read = 0, n; read < body.Length; read += n)
                if ((n = reader.Read(body, read, body.Length - read)) == 0) return null;
            m.Body = new string(body);
            return m;
        }

        public void WriteTo(Stream stream)
        {
            var bytes = Encoding.UTF8.GetBytes(ToString());
            lock (stream)
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        public override string ToString()
        {
            var text = new StringBuilder(StartLine).Append("\r\n");
            foreach (var h in _headers.Where(h => h.Key != "Content-Length" && h.Key != "Content-Type"))
                text.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            if (Body.Length > 0)
                text.Append("Content-Type: application/").Append(Body.StartsWith("v=0") ? "sdp" : "dtmf-relay").Append("\r\n");
            return text.AppendFormat("Content-Length: {0}\r\n\r\n", Encoding.UTF8.GetByteCount(Body)).Append(Body).ToString();
        }
    }
}
