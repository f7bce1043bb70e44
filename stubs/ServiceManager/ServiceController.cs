// Stand-in for the Windows service manager, which Linux lacks. It is compiled into cbc and the
// service in place of the framework's ServiceController and runs the service with mono-service,
// keeping the service's process ID in a lock file beside cbc.
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
        Paused = 7
    }

    public class ServiceController
    {
        private string Name;
        private string Dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        public ServiceController(string name)
        {
            Name = name;
        }

        private string LockFile
        {
            get { return Path.Combine(Dir, Name + ".lock"); }
        }

        /// <summary>
        /// The process this controller stopped: mono-service removes the lock file before it ends.
        /// </summary>
        private int Stopping = 0;

        /// <summary>
        /// The live process named by the lock file, or the one stopping, or 0.
        /// </summary>
        private int ServicePid()
        {
            int pid = Stopping;
            try
            {
                if (File.Exists(LockFile) && !int.TryParse(File.ReadAllText(LockFile).Trim(), out pid)) return 0;
                string state = File.ReadAllText("/proc/" + pid + "/stat");
                return state.Substring(state.LastIndexOf(')') + 2, 1) == "Z" ? 0 : pid;
            }
            catch (IOException)
            {
                return 0;
            }
        }

        public ServiceControllerStatus Status
        {
            get { return ServicePid() > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException("Cannot start service " + Name + ": it is not stopped.");
            }
            ProcessStartInfo psi = new ProcessStartInfo("mono-service", "\"-l:" + LockFile + "\" \"-d:" + Dir + "\" \"" + Path.Combine(Dir, Name + ".exe") + "\"");
            psi.UseShellExecute = false;
            Process.Start(psi).WaitForExit();
            WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        }

        public void Stop()
        {
            int pid = ServicePid();
            if (pid == 0)
            {
                throw new InvalidOperationException("Cannot stop service " + Name + ": it is not running.");
            }
            Stopping = pid;
            kill(pid, 15);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }
    }
}
