namespace TELVEVIO.CCW.PipeServer
{
    /// <summary>
    /// Console program that owns the pipe server until a client stops it
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Server.InitializeLogger(0);
            using (Server server = new Server())
            {
                // Runs on the main thread until a client stops it; then the using block disposes
                // the server.
                server.ProcessPipeLoop();
            }
        }
    }
}
