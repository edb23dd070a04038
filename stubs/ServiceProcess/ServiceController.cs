// Stand-in for the framework's System.ServiceProcess (ServiceController, ServiceControllerStatus), for Mono on Linux:
// Mono does not implement ServiceController there (GetServices throws NotImplementedException), so the Install page
// could not look for the ASP.NET state service. Only the members cyvaRa calls. The one service is "aspnet_state",
// which is Mono's asp-state4 (Debian package mono-xsp4): Running when 127.0.0.1:42424 accepts a TCP connection;
// Start() launches asp-state4, keeping its stdin open (it exits when stdin closes).
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        private const string StateServerName = "aspnet_state";
        private const int StateServerPort = 42424;
        private const string StateServerExe = "/usr/bin/asp-state4";

        // Processes started here stay referenced so their redirected stdin is never closed.
        private static readonly List<Process> Started = new List<Process>();

        private ServiceController()
        {
        }

        public string ServiceName
        {
            get { return StateServerName; }
        }

        public static ServiceController[] GetServices()
        {
            return new ServiceController[] { new ServiceController() };
        }

        public ServiceControllerStatus Status
        {
            get { return PortAnswers() ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public void Start()
        {
            if (PortAnswers())
                return;
            if (!File.Exists(StateServerExe))
                throw new InvalidOperationException("Cannot start service aspnet_state: asp-state4 is not installed (Debian package mono-xsp4).");

            ProcessStartInfo info = new ProcessStartInfo(StateServerExe);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            Process process = Process.Start(info);
            lock (Started)
                Started.Add(process);

            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline)
            {
                if (PortAnswers())
                    return;
                if (process.HasExited)
                    throw new InvalidOperationException("Cannot start service aspnet_state: asp-state4 exited with code " + process.ExitCode + ".");
                Thread.Sleep(200);
            }
            throw new InvalidOperationException("Cannot start service aspnet_state: asp-state4 did not listen on port " + StateServerPort + " within 10 s.");
        }

        private static bool PortAnswers()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult result = client.BeginConnect("127.0.0.1", StateServerPort, null, null);
                    if (!result.AsyncWaitHandle.WaitOne(1000))
                        return false;
                    client.EndConnect(result);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
