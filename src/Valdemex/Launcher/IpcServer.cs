using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Valdemex.Launcher
{
    /// <summary>
    /// Named pipe through which another process on this machine, such as the game, asks the launcher
    /// for its values. One request a line: "GetUsername" and "GetPassword" are answered with one line,
    /// "SetMaxTransferSpeed down up" is passed on to the main window; any other line is ignored.
    /// </summary>
    public class IpcServer
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("Launcher");

        private readonly object sync = new object();
        private volatile bool running;
        private NamedPipeServerStream pipe;
        private MainWindow main;

        public void Start(string name, MainWindow main)
        {
            this.main = main;
            running = true;
            new Thread(() => Run(name)) { IsBackground = true, Name = "IpcServer" }.Start();
        }

        // Disposing the pipe makes its pending wait or read fail, and the thread then ends by itself.
        // It is not joined: it may be waiting on the dispatcher that is calling Stop.
        public void Stop()
        {
            lock (sync)
            {
                running = false;
                pipe?.Dispose();
            }
        }

        private void Run(string name)
        {
            try
            {
                lock (sync)
                {
                    if (!running)
                    {
                        return;
                    }
                    // Asynchronous, so that a blocking call on it ends when another thread disposes it.
                    pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                }

                while (true)
                {
                    pipe.WaitForConnection();
                    try
                    {
                        Serve();
                    }
                    catch (IOException)
                    {
                        // The client went away.
                    }
                    pipe.Disconnect();
                }
            }
            catch (Exception e)
            {
                if (running)
                {
                    log.Error("IPC server stopped", e);
                }
            }
        }

        private void Serve()
        {
            // Not disposed: that would close the pipe, which serves the next client.
            StreamReader reader = new StreamReader(pipe);
            StreamWriter writer = new StreamWriter(pipe) { AutoFlush = true };
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] parts = line.Split(' ');
                int down, up;
                if (line == "GetUsername")
                {
                    writer.WriteLine(main.Dispatcher.Invoke(() => main.GetUsername()));
                }
                else if (line == "GetPassword")
                {
                    writer.WriteLine(main.Dispatcher.Invoke(() => main.GetPassword()));
                }
                else if (parts.Length == 3 && parts[0] == "SetMaxTransferSpeed"
                    && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out down)
                    && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out up))
                {
                    main.Dispatcher.BeginInvoke(new Action(() => main.SetMaxTransferSpeed(down, up)));
                }
            }
        }
    }
}
