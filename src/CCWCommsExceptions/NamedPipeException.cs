using System;

namespace TELVEVIO.CCW.CCWCommsExceptions
{
    /// <summary>
    /// A failure of the named pipe server; the error code is the HResult
    /// </summary>
    public class NamedPipeException : Exception
    {
        /// <summary>
        /// Callers read the code back as HResult, for example 3 for a second server.
        /// </summary>
        public NamedPipeException(int errorCode, string message) : base(message)
        {
            HResult = errorCode;
        }
    }
}
