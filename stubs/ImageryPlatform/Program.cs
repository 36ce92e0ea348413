// Replacement for the imagery platform, which can't be had here: the command that starts the
// server and keeps it running until Enter, Ctrl+C or the process is killed.
using System;
using System.Threading;

namespace ImageryPlatform
{
    internal static class Program
    {
        /// <summary>
        /// Starts the server on the port given as the first argument, else the one in
        /// IMAGERY_PLATFORM_PORT, else a free one, and prints its base URL on the first line.
        /// </summary>
        private static int Main(string[] args)
        {
            string portText = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("IMAGERY_PLATFORM_PORT");
            int port = 0;
            if (!string.IsNullOrEmpty(portText) && !int.TryParse(portText, out port))
            {
                Console.Error.WriteLine("Usage: ImageryPlatform [port]");
                return 2;
            }

            using (ImageryPlatformServer server = ImageryPlatformServer.Start(port))
            {
                Console.WriteLine(server.BaseUrl);
                Console.WriteLine("Imagery platform replacement running. Press Enter or Ctrl+C to stop.");

                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                // With no console input (a closed or redirected stdin), ReadLine returns null at
                // once; the server then runs until it is killed.
                new Thread(() =>
                {
                    if (Console.ReadLine() != null)
                        stop.Set();
                })
                { IsBackground = true }.Start();
                stop.Wait();
            }
            return 0;
        }
    }
}
