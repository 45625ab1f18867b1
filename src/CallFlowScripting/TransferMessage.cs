using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CallFlowScripting
{
    /// <summary>The headers of a SIP message, as the SDK logs it, that asks for a transfer.</summary>
    public class TransferMessage
    {
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static TransferMessage ParseSIPMessage(string message)
        {
            var result = new TransferMessage();
            // The first line is the request line; the headers end at the first empty line.
            foreach (var line in message.Split('\n'))
            {
                var header = line.TrimEnd('\r');
                if (header.Length == 0)
                    break;
                var colon = header.IndexOf(':');
                if (colon > 0)
                    result._headers[header.Substring(0, colon).Trim()] = header.Substring(colon + 1).Trim();
            }
            return result;
        }

        /// <summary>The Call-ID header, which is the CallID of the call to transfer.</summary>
        public string JustTheCallId()
        {
            return _headers["Call-ID"];
        }

        /// <summary>The user part of the Refer-To URI: 5678 from &lt;sip:5678@127.0.0.1&gt;.</summary>
        public string JustTheTransferDigits()
        {
            return Regex.Match(_headers["Refer-To"], @"sips?:([^@;>]+)").Groups[1].Value;
        }
    }
}
