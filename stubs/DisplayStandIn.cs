// Stand-in for a display on its link, which is not here: it answers Simple IP set commands
// (*SC) with an answer (*SA) and, when the value changes, a notification (*SN).
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dorrorel_Core.Interfaces.Communications;

namespace Stubs
{
    public class DisplayStandIn : IDorrorelCommunication
    {
        private const string LINE = "^\\*S{0}([A-Z]{{4}})([0-9]{{16}})$";
        private const string ZEROS = "0000000000000000";

        /// <summary>
        /// The sixteen-digit value of each four-letter function; a function not here holds all zeros
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        private readonly object _valuesLock = new object();

        public event EventHandler<DataReceivedEventArgs> DataReceived;
        public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        public void Connect()
        {
            ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs { IsConnected = true });
        }

        public void Disconnect()
        {
            ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs { IsConnected = false });
        }

        public void Send(string message)
        {
            SendAsync(message);
        }

        public Task SendAsync(string message)
        {
            var reply = new StringBuilder();
            lock (_valuesLock)
            {
                foreach (Match command in Regex.Matches(message, string.Format(LINE, "C"), RegexOptions.Multiline))
                {
                    var function = command.Groups[1].Value;
                    var value = command.Groups[2].Value;
                    reply.Append($"*SA{function}{ZEROS}\n");
                    var held = _values.TryGetValue(function, out var stored) ? stored : ZEROS;
                    if (held == value)
                        continue;
                    _values[function] = value;
                    reply.Append($"*SN{function}{value}\n");
                }
            }

            // The answer comes back on another thread, as from a device on a link.
            if (reply.Length > 0)
                Task.Run(() => DataReceived?.Invoke(this, new DataReceivedEventArgs { String = reply.ToString() }));
            return Task.CompletedTask;
        }

        /// <summary>
        /// The display sends a chunk of its own, as when its remote is used
        /// </summary>
        public void Report(string chunk)
        {
            lock (_valuesLock)
            {
                foreach (Match notification in Regex.Matches(chunk, string.Format(LINE, "N"), RegexOptions.Multiline))
                    _values[notification.Groups[1].Value] = notification.Groups[2].Value;
            }

            DataReceived?.Invoke(this, new DataReceivedEventArgs { String = chunk });
        }
    }
}
