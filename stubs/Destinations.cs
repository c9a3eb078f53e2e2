// Stand-in for the framework's (Dorrorel_Core) destination contract, which is not here:
// what the framework calls on a display.
using System;
using System.Threading.Tasks;

namespace Dorrorel_Core.Interfaces.Destinations
{
    /// <summary>
    /// PowerOff first: a new driver takes the display to be off
    /// </summary>
    public enum DestinationPowerState
    {
        PowerOff,
        PowerOn,
        PoweringUp,
        ShuttingDown
    }

    /// <summary>
    /// None first: a new driver does not know the input
    /// </summary>
    public enum DestinationInputs
    {
        None,
        Hdmi1,
        Hdmi2,
        Hdmi3
    }

    public class DestinationPowerStateChangedEventArgs : EventArgs
    {
        public DestinationPowerState PowerState { get; set; }
    }

    public class DestinationInputChangedEventArgs : EventArgs
    {
        public DestinationInputs ActiveInput { get; set; }
    }

    public class DestinationAudioFunctionsChangedEventArgs : EventArgs
    {
        public int AudioLevel { get; set; }
        public bool AudioIsMuted { get; set; }
    }

    public class DestinationVideoFunctionsChangedEventArgs : EventArgs
    {
        public bool VideoIsMuted { get; set; }
    }

    public interface IDorrorelDestinationPower
    {
        DestinationPowerState PowerState { get; }
        event EventHandler<DestinationPowerStateChangedEventArgs> DestinationStateChanged;
        void PowerOn();
        void PowerOff();
        Task PowerOnAsync();
        Task PowerOffAsync();
    }

    public interface IDorrorelDestinationInputs
    {
        DestinationInputs ActiveInput { get; }
        event EventHandler<DestinationInputChangedEventArgs> DestinationInputStateChanged;
        void SetInput(DestinationInputs input);
        Task SetInputAsync(DestinationInputs input);
    }

    public interface IDorrorelDestinationAudio
    {
        bool AudioIsMuted { get; }
        int AudioLevel { get; }
        event EventHandler<DestinationAudioFunctionsChangedEventArgs> DestinationAudioFunctionsChanged;
        void SetAudioMute(bool state);
        Task SetAudioMuteAsync(bool state);
        void SetAudioLevel(int level);
        Task SetAudioLevelAsync(int level);
    }

    public interface IDorrorelDestinationVideo
    {
        bool VideoIsMuted { get; }
        event EventHandler<DestinationVideoFunctionsChangedEventArgs> DestinationVideoFunctionsChanged;
        void SetVideoMute(bool state);
        Task SetVideoMuteAsync(bool state);
    }

    public interface IDorrorelDisplay : IDorrorelDestinationPower, IDorrorelDestinationInputs,
        IDorrorelDestinationVideo, IDorrorelDestinationAudio
    {
    }
}
