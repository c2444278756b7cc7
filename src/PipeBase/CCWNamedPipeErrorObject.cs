using System;

namespace TELVEVIO.CCW.PipeBase
{
    /// <summary>
    /// An error that a transaction carries back to its client
    /// </summary>
    [Serializable]
    public class CCWNamedPipeErrorObject
    {
        /// <summary>
        /// Set only in the constructor; Serializable, and allowed by PipeTransactionBinder, so it
        /// crosses the pipe with its transaction.
        /// </summary>
        public int Code { get; private set; }
        public string Message { get; private set; }

        public CCWNamedPipeErrorObject(int code, string message)
        {
            Code = code;
            Message = message;
        }
    }
}
