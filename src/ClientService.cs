using System;
using System.ComponentModel;
using System.Configuration;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Sage.Sim.BootstrapClient.Logic;
using Sage.Sim.BootstrapClient.Shared;

namespace Sage.Sim.BootstrapClient.Service
{
    public class ClientService : ServiceBase
    {
        // some values to control our Timer duration
        private const int DefaultTimerInterval = 30 * 60*1000; // time in milliseconds: 30 minutes
        /// <summary>
        /// Also the delay before the first update check after OnStart.
        /// </summary>
        private const int MinimumTimerInterval = 2 * 1000; // time in milliseconds: 2 seconds

        private const string DefaultClientServiceName = "PridaTra";
        private const string DefaultDescription = "Manages installation and updates for Sage workstation applications";

        private Timer _updatesTimer;
        private SimMessage _message;
        private IContainer components;

        /// <summary>
        /// initial timer update interval in milliseconds
        /// </summary>
        private static int InitialTimerInterval
        {
            get
            {
                int initialTimerInterval = DefaultTimerInterval;
                // The value is in seconds. Missing, empty or unparseable gives the 30-minute default,
                // and anything below 2 seconds is raised to it, e.g. "1" becomes 2000 ms.
                string value = ConfigurationSettings.AppSettings["UpdateInterval_seconds"];
                
                if (!String.IsNullOrEmpty(value))
                {
                    if (Int32.TryParse(value, out initialTimerInterval))
                    {
                        initialTimerInterval *= 1000;
                        if (initialTimerInterval < MinimumTimerInterval)
                        {
                            initialTimerInterval = MinimumTimerInterval;
                        }
                    }
                    else
                    {
                        initialTimerInterval = DefaultTimerInterval;
                    }
                }
                return initialTimerInterval;
            }
        }


        public static string ClientServiceName
        {
            get
            {
                return DefaultClientServiceName;
            }
        }

         public static string ClientServiceDescription
        {
            get
            {
                return DefaultDescription;
            }
        }

        public int TimerInterval { get; set; }


        public ClientService()
        {
            InitializeComponent();
            // update the periodic timer with a value from the configuration
            TimerInterval = InitialTimerInterval;
        }

        
        protected override void OnStart(string[] args)
        {
            if (_updatesTimer == null)
            {
                // The first check fires 2 seconds after start, then every TimerInterval; a later
                // start re-arms this same timer with the same schedule.
                _updatesTimer = new Timer(ClientTimerCallback, null, MinimumTimerInterval, TimerInterval);
            }
            else
            {
                // update the interval on an existing timer
                _updatesTimer.Change(MinimumTimerInterval, TimerInterval);
            }
        }
        
        protected override void OnStop()
        {
            //Make sure to disable stuff here to not waste resources.   
            if (_updatesTimer != null)
            {
                // Disables both due time and period without disposing the timer, so OnStart can
                // re-arm it.
                _updatesTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
        
        /// <summary>
        /// A download and install can outlast the interval, so the timer is disabled for the whole
        /// run to keep callbacks from overlapping.
        /// </summary>
        private void ClientTimerCallback(object state)
        {
            // shut off the timer while we are moving files around
            _updatesTimer.Change(Timeout.Infinite, Timeout.Infinite);
            
            string message;
            // Each step runs only if the previous one returned true, but every step's message is
            // sent whatever the outcome.
            bool updateAvailable = Client.IsUpdateAvailable(out message);

            SendSimMessage(message);
            
            if (updateAvailable)
            {
                updateAvailable = Client.DownloadUpdate(out message);
                SendSimMessage(message);
                if (updateAvailable)
                {
                    Client.Install(out message);
                    SendSimMessage(message);
                }
            }
            
            // The timer is re-armed only after the whole sequence ends, so the next check comes
            // TimerInterval after this run finishes, not after it began.
            _updatesTimer.Change(TimerInterval, TimerInterval);
        }
        
        private void SendSimMessage(string messageContent)
        {
            if (_message == null)
            {
                try
                {
                    // GetObject only builds a proxy without contacting the listener, so an absent
                    // listener shows up as an exception on the property set below.
                    _message = (SimMessage)Activator.GetObject(typeof(SimMessage), "ipc://localhost:9090/RemoteSimMessage");
                }
                catch (Exception)
                {
                    
                }
            }
            
            if (_message != null)
            {
                try
                {
                    // The text reads as "<local time> [<assembly version>] - <message>".
                    _message.Message = DateTime.Now + " [" + Assembly.GetExecutingAssembly().GetName().Version + "] - " +
                                       messageContent;
                }
                catch (Exception)
                {
                    // connection was lost, make sure we are ready to attempt to update it at the next message
                    _message = null;
                }
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Service Designer Generated Code

        
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "SageInstallService";
        }

        #endregion
    }
}
