using System;

namespace CallFlowScripting.Exceptions
{
    /// <summary>Thrown by a script step that fails; RunScript records it as the step's failure.</summary>
    public class StepFailedException : Exception
    {
        public StepFailedException(string message) : base(message)
        {
        }
    }
}
