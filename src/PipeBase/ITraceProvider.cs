namespace TELVEVIO.CCW.PipeBase
{
    /// <summary>
    /// Trace output of the host that runs the server
    /// </summary>
    public interface ITraceProvider
    {
        /// <summary>
        /// The example host prints each message to the console.
        /// </summary>
        void WriteInfo(string message);
    }
}
