using System;

namespace Sage.Sim.BootstrapClient.Shared
{
    /// <summary>
    /// The status text that the service sets, through .NET Remoting, on the object the status
    /// program publishes at ipc://localhost:9090/RemoteSimMessage.
    /// </summary>
    public class SimMessage : MarshalByRefObject
    {
        public virtual string Message { get; set; }
    }
}
