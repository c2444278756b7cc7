using System;

namespace TELVEVIO.CCW.CCWCommsExceptions
{
    /// <summary>
    /// A failure of the RSLinx comm driver; the error code is the HResult
    /// </summary>
    public class RSLinxException : Exception
    {
        /// <summary>
        /// PipeTransaction.Execute copies this HResult and the message into an error object for the
        /// client.
        /// </summary>
        public RSLinxException(int errorCode, Exception innerException, string message) : base(message, innerException)
        {
            HResult = errorCode;
        }
    }
}
