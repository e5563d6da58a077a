// Stand-in for the Windows service control manager and the framework's System.ServiceProcess and
// System.Configuration.Install, which Mono on Linux leaves unimplemented. Its service table is one
// file of Key=Value lines per installed service, NAME.service, in the folder that SERVICE_TABLE names
// (by default ~/.local/share/service-table).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Mono.Unix;

namespace System.ServiceProcess
{
    /// <summary>
    /// Only three of the framework's seven service states are declared here, with the framework's
    /// numeric values.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4
    }

    public enum ServiceStartMode
    {
        /// <summary>
        /// Automatic is 0 in this stub but 2 in the framework's ServiceStartMode.
        /// </summary>
        Automatic
    }

    public enum ServiceAccount
    {
        /// <summary>
        /// LocalSystem is 0 in this stub but 2 in the framework's ServiceAccount.
        /// </summary>
        LocalSystem
    }

    public class ServiceController
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        private static string Table
        {
            get
            {
                return Environment.GetEnvironmentVariable("SERVICE_TABLE") ??
                       Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "service-table");
            }
        }

        internal string EntryPath
        {
            get
            {
                return Path.Combine(Table, ServiceName + ".service");
            }
        }

        /// <summary>
        /// Running only while the process recorded by ServiceBase.Run is alive.
        /// </summary>
        public ServiceControllerStatus Status
        {
            // Each read goes back to the table file, whereas the framework's ServiceController
            // caches Status until Refresh is called.
            get
            {
                Dictionary<string, string> entry = Read();
                var status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), entry["Status"]);
                if (status == ServiceControllerStatus.Running && !Process.GetProcesses().Any(process => process.Id.ToString() == entry["Pid"]))
                {
                    return ServiceControllerStatus.Stopped;
                }
                return status;
            }
        }

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(Table))
            {
                return new ServiceController[0];
            }
            return Directory.GetFiles(Table, "*.service").Select(file => new ServiceController(Path.GetFileNameWithoutExtension(file))).ToArray();
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException(ServiceName + " is already " + Status);
            }
            SetStatus(ServiceControllerStatus.StartPending, "");
            Process.Start("mono", "\"" + Read()["BinaryPath"] + "\"");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > end)
                {
                    // This throws System.TimeoutException, whereas the framework's WaitForStatus
                    // throws System.ServiceProcess.TimeoutException.
                    throw new TimeoutException(ServiceName + " is not " + desiredStatus);
                }
                Thread.Sleep(100);
            }
        }

        internal Dictionary<string, string> Read()
        {
            return File.ReadAllLines(EntryPath).Select(line => line.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair[1]);
        }

        internal void Write(Dictionary<string, string> entry)
        {
            Directory.CreateDirectory(Table);
            // Written aside and renamed, so that another process never reads half an entry.
            File.WriteAllLines(EntryPath + ".new", entry.Select(pair => pair.Key + "=" + pair.Value));
            Mono.Unix.Native.Stdlib.rename(EntryPath + ".new", EntryPath);
        }

        internal void SetStatus(ServiceControllerStatus status, string pid)
        {
            Dictionary<string, string> entry = Read();
            entry["Status"] = status.ToString();
            entry["Pid"] = pid;
            Write(entry);
        }
    }

    public class ServiceBase : Component
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        /// <summary>
        /// Runs the services of the entry that holds this process's binary until SIGTERM or SIGINT.
        /// </summary>
        public static void Run(ServiceBase[] services)
        {
            string binaryPath = Assembly.GetEntryAssembly().Location;
            ServiceController controller = ServiceController.GetServices().FirstOrDefault(service => service.Read()["BinaryPath"] == binaryPath);
            if (controller == null)
            {
                Console.Error.WriteLine("Cannot start service from the command line: " + binaryPath + " is not installed.");
                return;
            }
            UnixSignal[] signals = { new UnixSignal(Mono.Unix.Native.Signum.SIGTERM), new UnixSignal(Mono.Unix.Native.Signum.SIGINT) };
            foreach (ServiceBase service in services)
            {
                service.OnStart(new string[0]);
            }
            controller.SetStatus(ServiceControllerStatus.Running, Process.GetCurrentProcess().Id.ToString());
            UnixSignal.WaitAny(signals);
            foreach (ServiceBase service in services)
            {
                service.OnStop();
            }
            controller.SetStatus(ServiceControllerStatus.Stopped, "");
        }
    }

    public class ServiceProcessInstaller : System.Configuration.Install.Installer
    {
        public ServiceAccount Account { get; set; }
    }

    public class ServiceInstaller : System.Configuration.Install.Installer
    {
        public ServiceStartMode StartType { get; set; }
        public string ServiceName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }

        public override void Install(IDictionary stateSaver)
        {
            ServiceProcessInstaller processInstaller = Parent.Installers.OfType<ServiceProcessInstaller>().First();
            new ServiceController(ServiceName).Write(new Dictionary<string, string>
            {
                { "ServiceName", ServiceName },
                { "DisplayName", DisplayName },
                { "Description", Description },
                { "StartType", StartType.ToString() },
                { "Account", processInstaller.Account.ToString() },
                { "BinaryPath", Context.Parameters["assemblypath"] },
                { "Status", ServiceControllerStatus.Stopped.ToString() },
                { "Pid", "" }
            });
        }

        public override void Uninstall(IDictionary savedState)
        {
            File.Delete(new ServiceController(ServiceName).EntryPath);
        }
    }
}

namespace System.Configuration.Install
{
    public class Installer : Component
    {
        private readonly List<Installer> _installers = new List<Installer>();

        public List<Installer> Installers
        {
            get
            {
                return _installers;
            }
        }

        public InstallContext Context { get; set; }

        public Installer Parent { get; private set; }

        public virtual void Install(IDictionary stateSaver)
        {
            ForEachInstaller(installer => installer.Install(stateSaver));
        }

        public virtual void Uninstall(IDictionary savedState)
        {
            ForEachInstaller(installer => installer.Uninstall(savedState));
        }

        private void ForEachInstaller(Action<Installer> action)
        {
            foreach (Installer installer in _installers)
            {
                installer.Context = Context;
                installer.Parent = this;
                action(installer);
            }
        }
    }

    /// <summary>
    /// This class adds nothing to Installer, so a failed install is not rolled back, unlike the
    /// framework's TransactedInstaller.
    /// </summary>
    public class TransactedInstaller : Installer
    {
    }

    public class InstallContext
    {
        /// <summary>
        /// logFilePath is ignored here, whereas the framework's InstallContext writes its log to
        /// that file.
        /// </summary>
        public InstallContext(string logFilePath, string[] commandLine)
        {
            Parameters = new StringDictionary();
            foreach (string argument in commandLine)
            {
                string[] pair = argument.TrimStart('/', '-').Split(new[] { '=' }, 2);
                Parameters[pair[0]] = pair.Length > 1 ? pair[1] : "true";
            }
        }

        public StringDictionary Parameters { get; private set; }
    }
}
