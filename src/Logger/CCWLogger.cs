/*
 * Wraps one log4net ILog per type, and each method passes its message or format and arguments
 * straight to the ILog method of the same name. GetLogger builds a new wrapper on each call, so
 * callers keep the result in a static field.
 */
using System;
using log4net;

namespace TELVEVIO.CCW.Logger
{
    /// <summary>
    /// Thin wrapper over a log4net logger
    /// </summary>
    public class CCWLogger
    {
        private ILog log_;

        private CCWLogger(ILog log)
        {
            log_ = log;
        }

        public static CCWLogger GetLogger(Type type)
        {
            return new CCWLogger(LogManager.GetLogger(type));
        }

        public void Debug(object message)
        {
            log_.Debug(message);
        }

        public void DebugFormat(string format, params object[] args)
        {
            log_.DebugFormat(format, args);
        }

        public void Info(object message)
        {
            log_.Info(message);
        }

        public void InfoFormat(string format, params object[] args)
        {
            log_.InfoFormat(format, args);
        }

        public void Error(object message)
        {
            log_.Error(message);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            log_.ErrorFormat(format, args);
        }
    }
}
