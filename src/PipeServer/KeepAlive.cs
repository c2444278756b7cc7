using System.Reflection;
using System;
using System.Threading;
using TELVEVIO.CCW.Logger;
using TELVEVIO.CCW.PipeBase;
using TELVEVIO.CCW.CCWCommsExceptions;

namespace TELVEVIO.CCW.PipeServer
{
    /// <summary>
    /// Periodically sends a general status request to keep the connection alive
    /// </summary>
    public class KeepAlive : IDisposable
    {     
        /// <summary>
        /// Named after the declaring type so this class's entries can be filtered separately.
        /// </summary>
        private static CCWLogger logger_ = CCWLogger.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        // KeepAlive timeout because of RSLinx Enterprise bug
        public const uint DEFAULT_KEEPALIVE_TIMEOUT = 8000;
        /// <summary>
        /// Idle check interval: 8000 * 2 / 5 = 3200 ms. With a last send at 0 s, checks fall near
        /// 3.2, 6.4 and 9.6 s, so the first request goes out at about 9.6 s. The gap between sends
        /// can reach about 8000 + 3200 = 11200 ms.
        /// </summary>
        private const uint TIMER_QUANTUM = DEFAULT_KEEPALIVE_TIMEOUT * 2 / 5;

        private Timer keepAliveTimer_;
        private Server server_;
        private ReaderWriterLockSlim keepAliveLock_ = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        private ReaderWriterLockSlim idleLock_ = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        private ReaderWriterLockSlim statusLock_ = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        private DateTime lastSent_ = DateTime.Now;
        private bool bIdle_ = true;
        private long generalStatus_;
        private object disposeSync_ = new object();

        public KeepAlive(Server server)
        {
            // Setup the Keep Alive Timer
            server_ = server;
            // Created disarmed. Nothing fires until Start arms it.
            keepAliveTimer_ = new Timer(TimerCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        public long GeneralStatus
        {
            get
            {
                statusLock_.EnterReadLock();
                long temp = generalStatus_;
                statusLock_.ExitReadLock();
                return temp;
            }
            set
            {
                statusLock_.EnterWriteLock();
                generalStatus_ = value;
                statusLock_.ExitWriteLock();
            }
        }

        /// <summary>
        /// Every 2/5 of the timeout we will check for idle.  Virtual CIP connection timeout will occur at every timeout if uncheck
        /// </summary>
        public void Start()
        {
            //Clear general status to intially start just in case we re-connect we want to know status of comms
            GeneralStatus = 0;
            
            // The write lock makes the idle test and the arming one step. Repeated Start calls
            // while running do not re-arm or shorten the pending interval.
            idleLock_.EnterWriteLock();
            if (bIdle_)   //Only start timer if idle
            {
                bIdle_ = false;
                keepAliveTimer_.Change(TIMER_QUANTUM, Timeout.Infinite);       // This Timer will only run once at this timeout value, because the period is Infinite.
            }
            idleLock_.ExitWriteLock();
        }

        public void Stop()
        {
            // Takes the write lock, so Stop waits while a callback holds the read lock around a
            // send. That wait can last up to the 60000 ms pipe timeout.
            idleLock_.EnterWriteLock();
            if (!bIdle_)    //Only Stop active timer
            {
                bIdle_ = true;
                keepAliveTimer_.Change(Timeout.Infinite, Timeout.Infinite);
            }                   
            idleLock_.ExitWriteLock();
        }

        // This method is the entry point for the Thread
        private void TimerCallback(Object state)
        {
            // The idle flag is read here without idleLock_. It is read again under the lock before
            // sending.
            lock (disposeSync_)     // Dispose waits for a running callback
            if (!bIdle_)     //Make sure a stop was not posted
            {
                keepAliveLock_.EnterReadLock();
                DateTime timeOut = lastSent_;
                keepAliveLock_.ExitReadLock();

                TimeSpan deltaT = (DateTime.Now - timeOut);
                // Only sends when nothing was sent for more than 8000 ms. Traffic that calls
                // UpdateLastSent postpones the request. A negative gap, from the clock moving
                // back, never sends.
                if ((int)deltaT.TotalMilliseconds > DEFAULT_KEEPALIVE_TIMEOUT )
                {
                    PipeTransaction pipeMessage = CIPMessageTransaction.GeneralStatusTransaction;
                    new PipeCommsExceptionPolicy().Process(() =>
                    {
                        // A read lock lets the send run alongside GeneralStatus and
                        // UpdateLastSent, but blocks Stop until the reply is stored.
                        idleLock_.EnterReadLock();
                        try
                        {
                            if (!bIdle_)
                            {
                                // Goes through the same named pipe as any client. The reply
                                // replaces pipeMessage through the ref argument.
                                Server.SendPipeMessage(ref pipeMessage, server_.ServerReadyEvent, 60000);
                                GeneralStatus = pipeMessage.GeneralStatus;
                            }
                        }
                        finally
                        {
                            idleLock_.ExitReadLock();
                        }
                    }
                    );             
                    logger_.InfoFormat("KeepAlive: {0}", deltaT);
                }                
                // One-shot re-arm at the end, so callbacks never overlap. If Stop ran during the
                // send, this still re-arms once. That callback then finds the flag set and does
                // not re-arm.
                keepAliveTimer_.Change(TIMER_QUANTUM, Timeout.Infinite);
            }
        }
        /// <summary>
        /// Update the keepAlive timer
        /// </summary>
        public void UpdateLastSent()
        {
            keepAliveLock_.EnterWriteLock();
            // Local clock time. The callback compares against DateTime.Now, so both sides use the
            // same clock.
            lastSent_ = DateTime.Now;
            keepAliveLock_.ExitWriteLock();
        }

        #region IDispose Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            lock (disposeSync_)
            {
                Stop();     // A callback after this finds the timer stopped and touches nothing below
                keepAliveLock_.Dispose();
                statusLock_.Dispose();
                idleLock_.Dispose();
                keepAliveTimer_.Dispose();
            }
        }
        #endregion
    }
}
