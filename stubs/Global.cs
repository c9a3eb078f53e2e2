// Stand-in for the framework's (Dorrorel_Core) global contract, which is not here:
// logging and registration of a driver.
using Serilog;

namespace Dorrorel_Core.Interfaces.Global
{
    public interface IDorrorelLogger
    {
        ILogger ClassLogger { get; set; }
    }

    public interface IDorrorelRegistration
    {
        void Register();
        void Unregister();
    }
}
