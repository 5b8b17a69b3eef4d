// Stand-in for Windows' service manager under Mono (see README): only the members PriroTix calls.
// Each service is a plain file in %SystemRoot%\services, named like the service, with a line
// "Status=Running" and, for each service it depends on, "DependsOn=<name>"; other lines are kept.
// A stop in one process is seen by the next. Names are matched without regard to case, as on
// Windows.
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    /// <summary>
    /// Service states and a controller that reads and rewrites them in one plain file per service
    /// under SystemRoot.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4,
        ContinuePending = 5, PausePending = 6, Paused = 7
    }

    public class ServiceController : Component
    {
        private readonly string name;

        public ServiceController(string name) : this(name, ".") { }

        /// <summary>
        /// The machine name is ignored here, unlike the library's class, which addresses the named
        /// computer.
        /// </summary>
        public ServiceController(string name, string machineName) { this.name = name; }

        /// <summary>
        /// Read from the file on each access, unlike the library, which caches the status until
        /// Refresh is called.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Value(Read(File()), "Status")); }
        }

        /// <summary>The services whose file names this one in a DependsOn line.</summary>
        public ServiceController[] DependentServices
        {
            get
            {
                File();
                return Directory.GetFiles(Folder())
                    .Where(f => Read(f).Any(l => string.Equals(l, "DependsOn=" + name, StringComparison.OrdinalIgnoreCase)))
                    .Select(f => new ServiceController(Path.GetFileName(f))).ToArray();
            }
        }

        /// <summary>
        /// Dependent services are left running here, while the library's Stop stops them first.
        /// </summary>
        public void Stop()
        {
            if (Status == ServiceControllerStatus.Stopped) { throw Refused("stop"); }
            Write(ServiceControllerStatus.Stopped);
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped) { throw Refused("start"); }
            Write(ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end) { throw new TimeoutException("Time out has expired and the operation has not been completed."); }
                Thread.Sleep(250);
            }
        }

        private static string Folder()
        {
            string root = Environment.GetEnvironmentVariable("SystemRoot");
            if (string.IsNullOrEmpty(root)) { throw new InvalidOperationException("Cannot open Service Control Manager on computer '.'."); }
            return Path.Combine(root, "services");
        }

        private string File()
        {
            string folder = Folder();
            string file = Directory.Exists(folder)
                ? Directory.GetFiles(folder).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase))
                : null;
            if (file == null) { throw new InvalidOperationException("Service " + name + " was not found on computer '.'."); }
            return file;
        }

        private static string[] Read(string file)
        {
            return System.IO.File.ReadAllLines(file).Select(l => l.Trim()).ToArray();
        }

        private static string Value(string[] lines, string key)
        {
            return lines.Where(l => l.StartsWith(key + "=", StringComparison.Ordinal)).Select(l => l.Substring(key.Length + 1)).FirstOrDefault() ?? "";
        }

        private void Write(ServiceControllerStatus status)
        {
            string file = File();
            System.IO.File.WriteAllLines(file, Read(file).Select(l => l.StartsWith("Status=", StringComparison.Ordinal) ? "Status=" + status : l).ToArray());
        }

        private InvalidOperationException Refused(string verb)
        {
            return new InvalidOperationException("Cannot " + verb + " " + name + " service on computer '.'.");
        }
    }
}
