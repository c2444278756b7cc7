using System.Reflection;
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using TELVEVIO.CCW.Logger;
using TELVEVIO.CCW.PipeBase;
using TELVEVIO.UDC.Comm;
using TELVEVIO.UDC.Utilities;
using TELVEVIO.UDC.Utilities.Message;
using TELVEVIO.CCW.CCWCommsExceptions;
using System.IO.Pipes;

namespace TELVEVIO.CCW.PipeServer
{
    /// <summary>
    /// Central Server Program
    /// </summary>
    public class Server : IDisposable, IPipeServer
    {
        private static CCWLogger logger_ = CCWLogger.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shared name between client and server processes. Both sides must use the same string.
        /// </summary>
        public static string CCWPipeName = "__RA.CCW.PipeServer__";
        private static string CCWServerRunningEvent = "__RA.CCW.PipeServerRunningEvent__";
        /// <summary>
        /// Auto-reset: each Set releases exactly one waiting client. That pairs one served
        /// connection with one sender.
        /// </summary>
        public static string CCWServerReadyEvent = "__RA.CCW.PipeServerReadyEvent__";
        public static string CCWClientReadyEvent = "__RA.CCW.PipeClientReadyEvent__";

        /// <summary>
        /// Closed and set to null by Dispose. Callers holding it after that get a closed handle.
        /// </summary>
        public EventWaitHandle ServerReadyEvent { get; private set; }   // Client/Server Sync
        public ManualResetEvent ServerStop { get; private set; }        // Client/Server Control
       
        private EventWaitHandle serverRunning_;        

        public CommConnection CommDriver { get; private set; }         // The communication driver class from UDC.comm
        public KeepAlive KeepAlive { get; private set; }

        public ITraceProvider TraceProvider { get; set; }
        public void Trace( string message)
        {
            //need this null check to insures this will work when connect outside of CCW
            if( TraceProvider != null )
            {
                TraceProvider.WriteInfo( message );
            }
        }

        private bool isDisposed_;
        private ConnectionStatus connectionStatus_;
        private ReaderWriterLockSlim connectionStatusLock_ = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
       
        private CommBrowser browser_;
        private ManualResetEvent connectionStatusEvent_;
        /// <summary>
        /// Static, so it is shared by every Server in the process. ProcessPipeLoop holds it for its
        /// whole run, and Dispose waits on it.
        /// </summary>
        private static object disposeSync = new object();
        private static object sendSync = new object();
        private static readonly bool isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Create the pipe server and its synchronization events
        /// </summary>
        public Server()
        {
            // The existence check and the creation of the running event run inside one policy
            // call. A second server in any process gets NamedPipeException 3.
            new PipeCommsExceptionPolicy(true).Process(() =>
                {
                    //Throw Exception if server is already running
                    if (!ServerExists())
                    {
                        //This event will indicate Server Service is runnng
                        serverRunning_ = new EventWaitHandle(false, EventResetMode.ManualReset, CCWServerRunningEvent);

                        //This event frees the client to proceed in the communication protocol
                        ServerReadyEvent = new EventWaitHandle(false, EventResetMode.AutoReset, CCWServerReadyEvent);

                        //This event will be waited on by the main thread of the console application
                        ServerStop = new ManualResetEvent(false);

                        //This event will be waited
                        connectionStatusEvent_ = new ManualResetEvent(false);

                        // Initialize the KeepAlive Timer
                        KeepAlive = new KeepAlive(this);

                    }
                    else
                        throw new NamedPipeException(3,"Pipe Server already exists");
              
                }
            );
            
        }

        ~Server()
        {
            logger_.Debug("~Server()");
            // Finalizer path only logs. The events and locks are released only by an explicit
            // Dispose.
            Dispose(false);
        }

        public static bool ServerExists()
        {
            EventWaitHandle ev = null;
            try
            {
                // Throws when no server holds the event. That case falls through to return false.
                ev = EventWaitHandle.OpenExisting(CCWServerRunningEvent);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // Assume event doesn't exist
            }


            // Event exists
            if (ev != null)
            {
                // Closes the probe handle at once so this check does not itself keep the event
                // alive.
                ev.Close();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Access to the current communications connection status.  Close connection when values is returned anything other than success 
        /// </summary>
        public ConnectionStatus ConnectionStatus
        {
            get 
            {
                connectionStatusLock_.EnterReadLock();
                ConnectionStatus temp = connectionStatus_;
                connectionStatusLock_.ExitReadLock();
                return temp;
            }
            private set 
            {
                connectionStatusLock_.EnterWriteLock();
                connectionStatus_ = value;
                connectionStatusLock_.ExitWriteLock();
            }
        }

        /// <summary>
        /// Determine whether the connection is valid
        /// </summary>
        public bool IsConnected
        {
            get
            {
                bool bResult=true;

                //Check to make sure this is a cip driver 
                var CipDriver = CommDriver as ICipConnectedMessaging;
                // Also covers a null driver, since "as" yields null for it.
                if (CipDriver == null)
                    return false;
                //If no CIP connection, FW auto removes connection from sessionlist and forces us to restart comm for next use
                bResult = (CommDriver.Status == StatusConnection.STATUS_CONNECTION_CONNECTED && CipDriver.IsCipConnected);

                //Check the result of last attempted CIP traffic
                bResult &= ConnectionStatus == ConnectionStatus.Established;

                //always pass back connection status when polled by display.  May auto reconnect if not valid
                return bResult;

            }
        }

        /// <summary>
        /// Set the path and connect to the comm device
        /// </summary>
        /// <param name="cipPath">The CIP path to use</param>
        /// <param name="rslinxEdition">The RSLinx browser edition to use</param>
        /// <returns>Whether the connection was established</returns>
        public bool SetPathAndConnect(string cipPath, string rslinxEdition)
        {
            Trace("PipeServer: SetPathAndConnect");
            
            // assume Success
            bool bResult = true;

            // Marks the connection closed before anything else, so IsConnected reports false until
            // the status callback stores Established.
            ConnectionStatus = ConnectionStatus.ClosedManually;

            if (cipPath != null && cipPath.Length > 0)
            {
                //Do not destroy CommDriver in Close() method Status A01012
                //We frequently begin disconnect process because of timeout.  If CB or Comm is slow we would reconnect
                //only to recieve informal disconnect, leaving us to Get another because of timeout... we need to wait 
                //then to make sure traffic has stopped then close all button
                //Do not destroy Driver on Close so we can check named pipe comm.  Destroy it here
                if (CommDriver != null)
                {
                    logger_.InfoFormat("Disposing comm connection to: {0}", CommDriver.ConnectionPath);
                    (CommDriver as ICipConnectedMessaging).DisconnectAsync();
                    // The old driver is dropped before the browser lookup. If no browser matches
                    // below, there is no driver left.
                    CommDriver = null;
                }

                // Create a comm connection using the matching browser
                foreach (CommBrowser browser in CommBrowser.GetBrowserList())
                {
                    // The edition must equal the browser's ToString text exactly. The first match
                    // wins.
                    if (browser.ToString() == rslinxEdition)
                    {
                        // Capture the comm browser
                        browser_ = browser;

                        // Create a new driver
                        CommDriver = browser_.CreateComm();
                        logger_.DebugFormat("Creating comm connection ...");
                        break;
                    }
                }
                if (CommDriver == null)
                    throw new RSLinxException(1, null, "Unable to find RSLinx Browser");
                
                //Do not connect if RSLinx is busy browsing either.  Slow message should be passed before attempting this connect
                var CipDriver = CommDriver as ICipConnectedMessaging;
                var result = CommDriver.Open(cipPath);
                if (result.IsSuccess())
                {
                    // Initialize Communications
                    if( connectionStatusEvent_ != null )
                    {
                        // Clears any signal left by an earlier connection, so the wait below only
                        // ends on a status from this one.
                        connectionStatusEvent_.Reset();
                    }
                    // Blocks on the async connect. The status callback may run before or after
                    // this returns. The event wait below covers both cases.
                    result = CipDriver.ConnectAsync(                            //Close() destroys cip class and this is how we get it
                                    CipMessage.CreateIoi(2, 1, true),
                                    502, //message timeout
                                    7500, //inactivity timeout
                                    20000, //pass through timeout
                                    1192227,
                                    ConnStatusCallBack).Result;
                    logger_.InfoFormat("Created comm connection to: {0}", CommDriver.ConnectionPath);
                }

                // Reached with the result of Open when Open failed, so either failure lands in the
                // else branch.
                if(result.IsSuccess())
                {
                    if (connectionStatusEvent_ != null)
                    {
                        // Wait for the established result from the PLC
                        if (!connectionStatusEvent_.WaitOne(60000))
                        {
                            logger_.ErrorFormat("Timed-out waiting for connection status from comm connection to: {0}.", CommDriver.ConnectionPath);
                            bResult = false;
                        }
                        else
                        {
                            logger_.DebugFormat("Initial connection status received from comm connection to: {0}.", CommDriver.ConnectionPath);
                        }
                    }
                }
                else
                {
                    logger_.Debug(result);
                    bResult = false;
                }
            }
            else
            {
                logger_.DebugFormat("Invalid cip path");
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Close the connection.  No communications traffic will be communicated after this command
        /// </summary>
        public void Disconnect()
        {
            //Stop keepAlive Timer
            KeepAlive.Stop();

            if (CommDriver != null)
            {
                // Only a connected driver gets a CIP disconnect. The reference is dropped either
                // way.
                if (CommDriver.Status == StatusConnection.STATUS_CONNECTION_CONNECTED && CommDriver != null)
                    (CommDriver as ICipConnectedMessaging).DisconnectAsync();  //Disconnect cip may or may not clear path.. next call will
                CommDriver = null;   
            }

            logger_.Debug("Disconnect");
            Trace("PipeServer Disconnected");
        }

        /// <summary>
        /// Core processing loop. Simulate C# runtime thread scope constraints within the C# console app 
        /// </summary>
        public void ProcessPipeLoop()
        {
            logger_.Debug("Initializing Pipe Server...");
            Trace("Enter ProcessPipeLoop");
            
            // Universal loop which processes pipe messages exclusively, reacting to stop or a timeout (connection loss)                          
            // Unix: the pipe's listener lives only while a server stream of its name is open, so hold one for the loop
            using (!isWindows ? new NamedPipeServerStream(CCWPipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances) : null)
            lock( disposeSync )
            {
                // Exactly one client exchange per pass. Stop is seen only after the current pass
                // returns, and each pass blocks in WaitForConnection. The loop therefore exits
                // after the next client connects once ServerStop is set.
                do
                {
                    // Runs under the exception policy, so a failed exchange does not by itself end
                    // the loop.
                    new PipeCommsExceptionPolicy(true).Process(() => ProcessPipeMessage());

                } while (!ServerStop.WaitOne(0));
            }

            Trace("Exit ProcessPipeLoop");
        }

        /// <summary>
        /// Connecting / reconnecting at any point in the protocol and generating errorObjects as well
        /// as associating client/server ready events is handled here
        /// </summary>
        private void ProcessPipeMessage()
        {
            //Pipe options.WriteThrough supplies data to stream AFTER PipeDrain is called in clinet
            //WriteThrough requries PipeOption.Asynch.  We terminate thread if we close pipe
            //before WriteThrough flushes buffer.
            NamedPipeServerStream pipe_ = new NamedPipeServerStream(CCWPipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.WriteThrough);

            if (pipe_ != null)
            {
                try
                {
                    pipe_.WaitForConnection();
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Binder = new PipeTransactionBinder();    // Any local process may write to the pipe: make only a transaction's types
                    // Set only after a client has connected. SendPipeMessage waits on it before
                    // writing.
                    ServerReadyEvent.Set();

                    PipeTransaction txn = bf.Deserialize(pipe_) as PipeTransaction;
                    // The transaction runs against this server, and the same object, now holding
                    // results, is written back.
                    txn.Execute(this);
                    bf.Serialize(pipe_, txn);
                    if (isWindows)  // Unix pipes have no drain; what was written stays readable after close
                        pipe_.WaitForPipeDrain();
                }
                finally
                {
                    pipe_.Close();
                }
            }
        }

        /// <summary>
        /// Send a pipe message and wait for the response
        /// </summary>
        /// <param name="txn">transaction to send</param>
        /// <param name="serverReadyEvent">server ready event</param>
        /// <param name="connectionTimeout">time to wait for the pipe connection</param>
        public static void SendPipeMessage(ref PipeTransaction txn, EventWaitHandle serverReadyEvent, int connectionTimeout)
        {
            // Connects to the local pipe by name.
            NamedPipeClientStream pipe_ = new NamedPipeClientStream(CCWPipeName);
            
            // One exchange at a time from this process: a Unix listener queues clients and the ready event may free the wrong one
            lock (sendSync)
            try
            {
                // Client will connect
                pipe_.Connect(connectionTimeout);

                //Handle Client Connection Failure
                if (!pipe_.IsConnected)
                {
                    txn.AddErrorObject(new CCWNamedPipeErrorObject(2, "NamedPipe Client Timeout"));
                    logger_.DebugFormat("After Client Pipe Connect - NOT CONNECTED");
                }
                else if (!serverReadyEvent.WaitOne(10000))
                {//Handle Server Ready Event Failure
                    // Timedout waiting for the server ready event to be signaled.
                    txn.AddErrorObject(new CCWNamedPipeErrorObject(2, "NamedPipe Client ServerReady Timeout"));
                    logger_.DebugFormat("After Client Pipe Connect - TIMEOUT");
                }
                else
                { //Happy Path Execution- As Sserver Has Responded To Connect and Data Is In Pipe
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Binder = new PipeTransactionBinder();    // Any local process may hold the pipe's name: make only a transaction's types
                    bf.Serialize(pipe_, txn);       //Sends pipe transaction to Pipe Thread
                    if (isWindows)
                        pipe_.WaitForPipeDrain();
                    // Replaces the caller's transaction with the server's reply through the ref
                    // parameter.
                    txn = (PipeTransaction)bf.Deserialize(pipe_);     //Retrieve Resposnse from Pipe Thread
                }
            }
            finally
            {
                //Ensures Disconncted from Pipe When Request-Response sequenced ends
                pipe_.Close();
            }
        }

        /// <summary>
        /// Call back check that takes the connection status messages from the comm driver.
        /// </summary>
        /// <param name="message">Comm status</param>
        private void ConnStatusCallBack(Response<ConnectionStatus> message)
        {
            bool bFailed = false;
            // Stored before the switch and before the event is set, so a waiter released below
            // already sees this status.
            this.ConnectionStatus = message.Data;

            switch (message.Data)
            {
                case TELVEVIO.UDC.Utilities.Message.ConnectionStatus.Established:
                    logger_.Info("ConnectionStatus.Established");
                    // Start timer for checking connection if wasn't already started
                    KeepAlive.Start();
                    break;

                case TELVEVIO.UDC.Utilities.Message.ConnectionStatus.ClosedManually:
                    // Manually closed
                    bFailed = true;
                    logger_.Info("ConnectionStatus.ClosedManually");
                    break;

                case TELVEVIO.UDC.Utilities.Message.ConnectionStatus.ClosedWithError:
                    bFailed = true;
                    logger_.Error("ConnectionStatus.ClosedWithError");
                    break;

                case TELVEVIO.UDC.Utilities.Message.ConnectionStatus.CreationFailed:
                    bFailed = true;
                    logger_.Error("ConnectionStatus.CreationFailed");
                    break;

                case TELVEVIO.UDC.Utilities.Message.ConnectionStatus.ClosedByTimeout:
                    bFailed = true;
                    logger_.Info("ConnectionStatus.ClosedByTimeout");
                    break;
                default:
                    bFailed = true;
                    // Unknown values are logged as eight hex digits.
                    logger_.InfoFormat("Unknown ConnStatusCallback: {0:x8}", (uint)message.Data);
                    break;
            }

            if (connectionStatusEvent_ != null)
            {
                // Set for every status, releasing the 60000 ms wait in SetPathAndConnect.
                connectionStatusEvent_.Set(); //Set the connection status to proceed on CIP thread 
            }

            //Stop the KeepAlive Timer if Failed
            if (bFailed)
            {
                KeepAlive.Stop();
            }
        }

        #region Utilities
        /// <summary>
        /// Log4Net Initialization
        /// </summary>
        public static void InitializeLogger(int fileNumber)
        {
            var logPath = log4net.GlobalContext.Properties["NamedPipeLogPath"];
            // The property works as a once-per-process guard. Later calls with a different
            // fileNumber keep the first path.
            if (logPath == null)
            {
                // fileNumber is shown as two hex digits, so 10 gives "[0x0a]".
                string path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), string.Format(@"Fenlevio\CCW\Log\TELVEVIO.NamedPipeTest[0x{0:x2}].log", fileNumber));
                // Set before Configure runs, so it is already present when the configuration is
                // read.
                log4net.GlobalContext.Properties["NamedPipeLogPath"] = path;

                log4net.Config.XmlConfigurator.Configure(
                    new System.IO.FileInfo(
                        System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Fenlevio\CCW\TELVEVIO.CCW.NamedPipe.Config.xml")));

                logger_.DebugFormat("Configured log4net");
            }
        }
        #endregion

        /// <summary>
        /// Helper function to update the last sent for the KEEP ALIVE
        /// </summary>
        public void UpdateLastSent()
        {
            KeepAlive.UpdateLastSent();
        }

        public void Stop()
        {
            if (ServerStop != null)
                ServerStop.Set();
        }

        #region IDispose Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            logger_.Debug("disposing");
            // Repeat calls do nothing after the first.
            if (!isDisposed_)
            {
                if (isDisposing)
                {
                    logger_.Debug("disposing(true)");

                    // Blocks until ProcessPipeLoop has left its loop, so call Stop first.
                    // Otherwise this waits for the loop indefinitely.
                    lock (disposeSync)
                    {
                        if (serverRunning_ != null)
                        {
                            // Closing the running event lets ServerExists return false and a new
                            // server start.
                            serverRunning_.Close();
                            serverRunning_ = null;
                        }

                        if (ServerReadyEvent != null)
                        {
                            ServerReadyEvent.Close();
                            ServerReadyEvent = null;
                        }

                        if (ServerStop != null)
                        {
                            ServerStop.Close();
                            ServerStop = null;
                        }

                        if (connectionStatusEvent_ != null)
                        {
                            connectionStatusEvent_.Close();
                            connectionStatusEvent_ = null;
                        }

                        if (connectionStatusLock_ != null)
                        {
                            connectionStatusLock_.Dispose();
                        }

                        if (KeepAlive != null)
                        {
                            KeepAlive.Dispose();
                        }
                    }
                }
                else
                {
                    logger_.Debug("disposing(false)");
                }

                isDisposed_ = true;
            }
        }
        #endregion
    }
}
