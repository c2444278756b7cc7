using System;
using System.Collections.Generic;
using System.Reflection;
using TELVEVIO.CCW.CCWCommsExceptions;
using TELVEVIO.CCW.Logger;

namespace TELVEVIO.CCW.PipeBase
{
    /// <summary>
    /// A request that a client sends through the pipe, executed on the pipe thread and sent back with its results
    /// </summary>
    [Serializable]
    public abstract class PipeTransaction
    {
        private static CCWLogger logger_ = CCWLogger.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// BinaryFormatter runs no initializer, so a received transaction gets this list from the
        /// stream.
        /// </summary>
        private List<CCWNamedPipeErrorObject> errorObjects_ = new List<CCWNamedPipeErrorObject>();

        /// <summary>
        /// Stays 0 unless a transaction sets it, so 0 alone does not prove success.
        /// </summary>
        public long GeneralStatus { get; set; }

        public IList<CCWNamedPipeErrorObject> ErrorObjects
        {
            get { return errorObjects_; }
        }

        public void AddErrorObject(CCWNamedPipeErrorObject errorObject)
        {
            errorObjects_.Add(errorObject);
        }

        /// <summary>
        /// Execute on the pipe thread. A failure of the transaction's work goes back to the client as an error object
        /// </summary>
        public void Execute(IPipeServer server)
        {
            // Only RSLinxException becomes an error object; any other exception leaves Execute to
            // its caller.
            try
            {
                ExecuteTransaction(server);
            }
            catch (RSLinxException ex)
            {
                logger_.Error(ex);
                // The code is the HResult the exception was made with.
                AddErrorObject(new CCWNamedPipeErrorObject(ex.HResult, ex.Message));
            }
        }

        protected abstract void ExecuteTransaction(IPipeServer server);
    }
}
