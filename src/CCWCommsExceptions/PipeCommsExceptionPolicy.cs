using System;
using System.Reflection;
using TELVEVIO.CCW.Logger;

namespace TELVEVIO.CCW.CCWCommsExceptions
{
    /// <summary>
    /// Runs an action and logs its exception; rethrows it when asked to, else swallows it (a timer thread must not die)
    /// </summary>
    public class PipeCommsExceptionPolicy
    {
        private static CCWLogger logger_ = CCWLogger.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private bool rethrow_;

        public PipeCommsExceptionPolicy() : this(false)
        {
        }

        /// <summary>
        /// With rethrow false, which is the default, the exception is logged and swallowed.
        /// </summary>
        public PipeCommsExceptionPolicy(bool rethrow)
        {
            rethrow_ = rethrow;
        }

        public void Process(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                logger_.Error(ex);
                // The exception is logged whether or not it is rethrown; a bare throw keeps its
                // original stack trace.
                if (rethrow_)
                    throw;
            }
        }
    }
}
