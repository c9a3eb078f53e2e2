// Stand-in for the framework's (Dorrorel_Core) communication contract, which is not here:
// the link to a device that the framework hands to a driver.
using System;
using System.Threading.Tasks;

namespace Dorrorel_Core.Interfaces.Communications
{
    public interface IDorrorelCommunication
    {
        event EventHandler<DataReceivedEventArgs> DataReceived;
        event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;
        void Connect();
        void Disconnect();
        void Send(string message);
        Task SendAsync(string message);
    }

    public class DataReceivedEventArgs : EventArgs
    {
        public string String { get; set; }
    }

    public class ConnectionChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }
}
