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
        private static readonly string[] StateServerPaths = { "/usr/bin/asp-state4", "/usr/local/bin/asp-state4" };

        // Processes started here stay referenced so their redirected stdin is never closed.
        private static readonly List<Process> Started = new List<Process>();

        private readonly string serviceName;

        public ServiceController(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            serviceName = name;
        }

        public string ServiceName
        {
            get { return serviceName; }
        }

        public string DisplayName
        {
            get { return serviceName; }
        }

        public static ServiceController[] GetServices()
        {
            return new ServiceController[] { new ServiceController(StateServerName) };
        }

        public ServiceControllerStatus Status
        {
            get { return IsStateServer() && PortAnswers() ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public void Start()
        {
            if (!IsStateServer())
                throw new InvalidOperationException("Service " + serviceName + " was not found on this computer.");
            if (PortAnswers())
                return;
            string exe = null;
            foreach (string path in StateServerPaths)
                if (File.Exists(path)) { exe = path; break; }
            if (exe == null)
                throw new InvalidOperationException("Cannot start service aspnet_state: asp-state4 is not installed (Debian package mono-xsp4).");

            ProcessStartInfo info = new ProcessStartInfo(exe);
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

        private bool IsStateServer()
        {
            return string.Equals(serviceName, StateServerName, StringComparison.OrdinalIgnoreCase);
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
