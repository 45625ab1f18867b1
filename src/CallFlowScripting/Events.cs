using System;
using Ozeki.VoIP;

namespace CallFlowScripting.Events
{
    /// <summary>An answered call and the absolute path of the script that it is to run.</summary>
    public class AnsweredEventArgs : EventArgs
    {
        public IPhoneCall Call { get; set; }
        public string ScriptPath { get; set; }
    }

    /// <summary>A completed call and the script that ran on it.</summary>
    public class CompletedCallEvent : EventArgs
    {
        public IPhoneCall Call { get; set; }
        public CallScript script { get; set; }
    }

    /// <summary>A transfer request (SIP REFER) received from the server.</summary>
    public class TransferEventArgs : EventArgs
    {
        public TransferMessage Message { get; set; }
    }
}
