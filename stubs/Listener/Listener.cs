// Stand-in for the program that shows the service's status, which is not part of this project:
// it publishes a SimMessage at ipc://localhost:9090/RemoteSimMessage and prints every message set on it.
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Sage.Sim.BootstrapClient.Shared;

namespace Sage.Sim.BootstrapClient.Listener
{
    public class PrintedSimMessage : SimMessage
    {
        public override string Message
        {
            get
            {
                return base.Message;
            }
            set
            {
                base.Message = value;
                Console.WriteLine(value);
            }
        }

        // The published object never expires, however long between two checks.
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    static class Program
    {
        static void Main()
        {
            ChannelServices.RegisterChannel(new IpcChannel("localhost:9090"), false);
            RemotingServices.Marshal(new PrintedSimMessage(), "RemoteSimMessage");
            Console.WriteLine("Listening at ipc://localhost:9090/RemoteSimMessage");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
