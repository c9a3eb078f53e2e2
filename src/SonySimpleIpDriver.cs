/*
 * Drives a display over a line-based text protocol: each control call formats a fixed-width set
 * command, sends it through the injected communication driver and waits for the matching
 * notification before it returns. Incoming text is gathered in a buffer and matched against one
 * pattern per notification type. Only the last match of each type updates the cached power, input,
 * mute and volume state and raises the change events. The same parsing raises the private
 * acknowledgement event that SendMessageWithResponse listens on, so sending and receiving meet
 * through that event. A single-slot semaphore keeps one command in flight at a time, and Register
 * must run before any command is sent.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dorrorel_Core.Interfaces.Communications;
using Dorrorel_Core.Interfaces.Destinations;
using Dorrorel_Core.Interfaces.Global;
using Serilog;
using Timer = System.Timers.Timer;

namespace RenvaLio
{
    /// <summary>
    /// Each state property also serves as the cache the set methods compare against, so a command
    /// that would change nothing is never sent.
    /// </summary>
    public class SonySimpleIpDriver : IDorrorelDisplay, IDorrorelDestinationPower, IDorrorelDestinationInputs, IDorrorelDestinationVideo,
        IDorrorelDestinationAudio, IDorrorelLogger, IDorrorelRegistration
    {
        #region Command Strings

        /// <summary>
        /// Set commands are "*SC", a four-letter function, a 16-digit parameter and "\n". The
        /// display's notifications use "*SN" with the same function and parameter, and that is the
        /// text SendMessageWithResponse expects back.
        /// </summary>
        private const string AUDIO_MUTE_ON_MESSAGE = "*SCAMUT0000000000000001\n";
        private const string AUDIO_MUTE_OFF_MESSAGE = "*SCAMUT0000000000000000\n";
        /// <summary>
        /// Only the prefix is stored here; SetAudioLevelAsync appends the level padded to 16 digits
        /// and the newline.
        /// </summary>
        private const string AUDIO_LEVEL_MESSAGE_PREFIX = "*SCVOLU";

        /// <summary>
        /// ProcessInputStatus compares against these exact parameters ("0000000100000001" and
        /// "0000000100000002"), so changing a constant here also needs the matching case there.
        /// </summary>
        private const string HDMI_1_INPUT_MESSAGE = "*SCINPT0000000100000001\n";
        private const string HDMI_2_INPUT_MESSAGE = "*SCINPT0000000100000002\n";

        private const string POWER_OFF_MESSAGE = "*SCPOWR0000000000000000\n";
        private const string POWER_ON_MESSAGE = "*SCPOWR0000000000000001\n";

        private const string VIDEO_MUTE_ON_MESSAGE = "*SCPMUT0000000000000001\n";
        private const string VIDEO_MUTE_OFF_MESSAGE = "*SCPMUT0000000000000000\n";

        #endregion
        #region Fields
        /// <summary>
        /// Backing fields for the properties below, whose setters also raise the change events.
        /// </summary>
        private DestinationInputs _activeInput;
        private DestinationPowerState _powerState;
        private bool _videoIsMuted;
        private ILogger _classLogger = Log.Logger.ForContext<SonySimpleIpDriver>();

        /// <summary>
        ///     Receive buffer to hold incoming data. Cleared by the reset buffer timer after 5 seconds
        /// </summary>
        private readonly ThreadSafeStringBuilder _buffer = new ThreadSafeStringBuilder();

        /// <summary>
        /// Serialises CommunicationDriverOnDataReceived so two chunks never parse or rewrite
        /// _buffer at the same time.
        /// </summary>
        private readonly object _receiveProcessLock = new object();

        /// <summary>
        /// Each pattern captures the text after the notification prefix up to the "\n". With
        /// Multiline, "." stops at a newline, and the lookahead keeps "\n" out of Value. Value
        /// therefore equals the sent command with "*SC" turned into "*SN" and the newline dropped.
        /// Only complete lines match.
        /// </summary>
        private const string POWER_STATUS = "\\*SNPOWR(.*)(?=\n)";
        private const string INPUT_STATUS = "\\*SNINPT(.*)(?=\n)";
        private const string AUDIO_MUTE_STATUS = "\\*SNAMUT(.*)(?=\n)";
        private const string VOLUME_STATUS = "\\*SNVOLU(.*)(?=\n)";
        private const string PICTURE_MUTE_STATUS = "\\*SNPMUT(.*)(?=\n)";


        /// <summary>
        /// List of regular expressions to identify our various messages
        /// </summary>
        private readonly List<string> _commands = new List<string>
        {
            POWER_STATUS,
            INPUT_STATUS,
            AUDIO_MUTE_STATUS,
            VOLUME_STATUS,
            PICTURE_MUTE_STATUS
        };

        /// <summary>
        /// How long to wait before sending the next command. 50 is the minimum. 
        /// This driver is connected to a crestron.  Crestron commands generate ack messages.  The commands to the panels are throttled to allow the driver to see the command first.
        /// As an example, for setting input, if we sent the input command plus power-on in close connection
        /// the code would go to "Input command is found and powering on is started, meaning we don't see the ACK message for the input command and we would miss the command being acknowledged
        /// Therefore to allow the converter to get the "First" command, we delay the second command until the first one ACK's
        /// </summary>
        public ushort WaitBetweenMessages = 50;

        /// <summary>
        /// Allow us to throttle the messages out sent to the display
        /// </summary>
        private readonly SemaphoreSlim _messageInProgress = new SemaphoreSlim(1, 1);

        /// <summary>
        ///     Can be used to cancel any operations underway
        /// </summary>
        private CancellationTokenSource _cancelActivities = new CancellationTokenSource();

        /// <summary>
        /// One-shot five-second timer, restarted after every chunk; when it fires it clears any
        /// unfinished text left in _buffer.
        /// </summary>
        private readonly Timer _resetBufferTimer = new Timer(5000) { AutoReset = false };
        /// <summary>
        /// Set by Register and cleared by Unregister. Both send paths refuse to send while it is
        /// false, and SendMessageWithResponse also returns false if it turns false while waiting.
        /// </summary>
        private bool _registered;
        #endregion

        /// <summary>
        /// Transport supplied to the constructor; this class subscribes to its DataReceived event
        /// and calls Connect, Disconnect, Send and SendAsync on it.
        /// </summary>
        private readonly IDorrorelCommunication _communicationDriver;

        /// <summary>
        /// Fire-and-forget wrapper: the Task from SetAudioMuteAsync, including any
        /// TimeoutException, is not returned, so callers that need the outcome use the async form.
        /// The other void setters below work the same way.
        /// </summary>
        public void SetAudioMute(bool state)
        {
            Task.Run(async () =>
            {
                await SetAudioMuteAsync(state);
            });
        }

        public async Task SetAudioMuteAsync(bool state)
        {
            ClassLogger.Debug("[{Device}]: Sending Audio Mute Command to set to {State}", this, state);
            // AudioIsMuted is updated only from the display's notifications, so this compares
            // against the last reported state.
            if (AudioIsMuted == state)
            {
                ClassLogger.Debug("[{Device}]: Audio Mute is already set to {State}. No command sent", this, state);
                return;
            }

            // Waits until ProcessAudioStatus raises the audio-mute acknowledgement whose text
            // equals this command with "*SN" in place of "*SC", or until the 10-second default
            // timeout.
            var result = await SendMessageWithResponse(
                state ? AUDIO_MUTE_ON_MESSAGE : AUDIO_MUTE_OFF_MESSAGE,
                AckFunctions.AudioMuteStatusAcknowledgementReceived);
            // False covers not registered, cancelled, send error and timeout alike; all of them
            // surface here as TimeoutException.
            if (!result)
            {
                ClassLogger.Warning("[{Device}]: Failed to set Audio Mute to {State}. No Acknowledgement received",
                    this, state);
                throw new TimeoutException($"Failed to set Audio Mute to {state}. No Acknowledgement received");
            }
        }

        public void SetAudioLevel(int level)
        {
            Task.Run(async () =>
            {
                await SetAudioLevelAsync(level);
            });
        }

        public async Task SetAudioLevelAsync(int level)
        {
            ClassLogger.Debug("[{Device}]: Sending Audio Level Command to set to {Level}", this, level);
            // Clamped to 0..100 before the cache comparison, so -5 is sent as 0 and 150 as 100.
            if (level < 0)
                level = 0;
            if (level > 100)
                level = 100;

            if (AudioLevel == level)
            {
                ClassLogger.Debug("[{Device}]: Audio Level is already set to {Level}. No command sent", this, level);
                return;
            }

            // The custom format pads to 16 digits. Level 35 becomes "*SCVOLU0000000000000035\n",
            // and the acknowledgement must then read "*SNVOLU0000000000000035".
            var result =
                await SendMessageWithResponse(
                    $"{AUDIO_LEVEL_MESSAGE_PREFIX}{level:0000000000000000}\n",
                    AckFunctions.VolumeStatusAcknowledgementReceived);
            if (!result)
            {
                ClassLogger.Warning("[{Device}]: Failed to set Audio Level to {Level}. No Acknowledgement received",
                    this, level);
                throw new TimeoutException($"Failed to set Audio Level to {level}. No Acknowledgement received");
            }
        }

        public void SetInput(DestinationInputs input)
        {
            Task.Run(async () =>
            {
                await SetInputAsync(input);
            });
        }


        public async Task SetInputAsync(DestinationInputs input)
        {
            // An unsupported input that differs from the current one reaches GetInputCommand and
            // throws ArgumentOutOfRangeException before anything is sent.
            if (ActiveInput == input)
            {
                ClassLogger.Debug("[{Device}]: Input is already set to {Input}. No action taken", this, input);
                return;
            }

            var result = await SendMessageWithResponse(GetInputCommand(input), AckFunctions.InputStatusAcknowledgementReceived);
            if (!result)
            {
                ClassLogger.Warning("[{Device}]: Failed to set Input to {Input}. No Acknowledgement received", this,
                    input);
                throw new TimeoutException($"Failed to set Input to {input}. No Acknowledgement received");
            }
        }

        /// <summary>
        /// Maps the two supported inputs to their fixed command strings; every other value throws.
        /// </summary>
        private static string GetInputCommand(DestinationInputs input)
        {
            switch (input)
            {
                case DestinationInputs.Hdmi1:
                    return HDMI_1_INPUT_MESSAGE;
                case DestinationInputs.Hdmi2:
                    return HDMI_2_INPUT_MESSAGE;
                default:
                    throw new ArgumentOutOfRangeException(nameof(input), input, "Only Hdmi1 and Hdmi2 are supported by this driver.");
            }
        }

        public void PowerOff()
        {
            Task.Run(async () =>
            {
                await PowerOffAsync();
            });
        }

        public async Task PowerOffAsync()
        {
            ClassLogger.Debug("[{Device}]: Sending Power Off Command", this);
            if (PowerState == DestinationPowerState.PowerOff)
            {
                ClassLogger.Debug("[{Device}]: Display is already Off. Skipping Power Off Command", this);
                return;
            }

            // Moving to ShuttingDown first matters here. ProcessPowerStatus raises the
            // acknowledgement only when the reported state differs from PowerState, so the "off"
            // notification counts as a change and completes the wait.
            PowerState = DestinationPowerState.ShuttingDown;

            var result = await SendMessageWithResponse(POWER_OFF_MESSAGE,
                AckFunctions.PowerStatusAcknowledgementReceived);
            if (!result)
            {
                // With no acknowledgement the state is set to PowerOn, which raises
                // DestinationStateChanged again.
                PowerState = DestinationPowerState.PowerOn;
                ClassLogger.Warning("[{Device}]: Failed to Power Off. No Acknowledgement received", this);
                throw new TimeoutException("Failed to Power Off. No Acknowledgement received");
            }
        }

        public void PowerOn()
        {
            Task.Run(async () =>
            {
                await PowerOnAsync();
            });
        }

        public async Task PowerOnAsync()
        {
            ClassLogger.Debug("[{Device}]: Sending Power On Command", this);
            if (PowerState == DestinationPowerState.PowerOn)
            {
                ClassLogger.Debug("[{Device}]: Display is already On. Skipping Power On Command", this);
                return;
            }

            ClassLogger.Debug("[{Device}]: Sending Is Powering On State", this);
            // As in PowerOffAsync, the interim PoweringUp state makes the later "on" notification
            // count as a change, so its acknowledgement is raised. On failure the state is set to
            // PowerOff.
            PowerState = DestinationPowerState.PoweringUp;

            var result = await SendMessageWithResponse(POWER_ON_MESSAGE, AckFunctions.PowerStatusAcknowledgementReceived);
            if (!result)
            {
                PowerState = DestinationPowerState.PowerOff;
                ClassLogger.Warning("[{Device}]: Failed to Power On. No Acknowledgement received", this);
                throw new TimeoutException("Failed to Power On. No Acknowledgement received");
            }
        }

        public void SetVideoMute(bool state)
        {
            Task.Run(async () =>
            {
                await SetVideoMuteAsync(state);
            });
        }

        public async Task SetVideoMuteAsync(bool state)
        {
            ClassLogger.Debug("[{Device}]: Sending Video Mute Command to set to {State}", this, state);
            // This check also matters for the acknowledgement. ProcessPictureMuteStatus raises it
            // only when the reported state differs from the cache, and a command sent past this
            // check always asks for a different state.
            if (VideoIsMuted == state)
            {
                ClassLogger.Debug("[{Device}]: Video Mute is already set to {State}. No action taken", this, state);
                return;
            }

            var result = await SendMessageWithResponse(state ? VIDEO_MUTE_ON_MESSAGE : VIDEO_MUTE_OFF_MESSAGE,
                AckFunctions.VideoMuteStatusAcknowledgementReceived);
            if (!result)
            {
                ClassLogger.Warning("[{Device}]: Failed to set Video Mute to {State}. No Acknowledgement received",
                    this, state);
                throw new TimeoutException($"Failed to set Video Mute to {state}. No Acknowledgement received");
            }
        }

        public event EventHandler<DestinationAudioFunctionsChangedEventArgs> DestinationAudioFunctionsChanged;
        /// <summary>
        /// These setters raise no event; ProcessAudioStatus raises DestinationAudioFunctionsChanged
        /// once, carrying both values.
        /// </summary>
        public bool AudioIsMuted { get; internal set; }
        public int AudioLevel { get; internal set; }

        /// <summary>
        /// Handles mute and volume together so one event carries both. Starting from the cached
        /// values, it takes the last match of each kind and raises an acknowledgement for each kind
        /// present, even when the value did not change. DestinationAudioFunctionsChanged is raised
        /// only if at least one value differs.
        /// </summary>
        private void ProcessAudioStatus(MatchCollection audioMuteStatus, MatchCollection volumeStatus)
        {
            ClassLogger.Debug(
                "[{Device}]: Found [{MuteCount}] Audio Mute Status Messages and [{VolumeCount}] Audio Level Message. Processing last one of each",
                this, audioMuteStatus.Count, volumeStatus.Count);
            var audioMutedCount = audioMuteStatus.Count;
            var isAudioMuted = AudioIsMuted;
            var currentVolumeLevel = AudioLevel;
            if (audioMutedCount > 0)
            {
                var lastIndex = audioMutedCount - 1;
                var completeMessage = audioMuteStatus[lastIndex].Value;
                var stateMessage = audioMuteStatus[lastIndex].Groups[1].Value;
                // Only the two exact 16-digit values are recognised; anything else leaves the
                // cached mute state as it was.
                switch (stateMessage)
                {
                    case "0000000000000000":
                        ClassLogger.Debug("[{Device}]: Audio Mute Status is Unmuted. ", this);
                        isAudioMuted = false;
                        break;
                    case "0000000000000001":
                        ClassLogger.Debug("[{Device}]: Audio Mute Status is Muted. ", this);
                        isAudioMuted = true;
                        break;
                    default:
                        ClassLogger.Debug("[{Device}]: Audio Mute message: [{Message}] could be parsed. ", this,
                            stateMessage);
                        break;
                }

                if (completeMessage.StartsWith("*SNAMUT"))
                {
                    ClassLogger.Debug(
                        "[{Device}]: Received Acknowledgement for Audio Mute Change Command. ", this);
                    AckFunctionReceived?.Invoke(this,
                            new MessageResponse
                            {
                                AckFunction = AckFunctions.AudioMuteStatusAcknowledgementReceived,
                                ResponseMessage = completeMessage
                            });
                }
            }

            var volumeLevelCount = volumeStatus.Count;
            if (volumeLevelCount > 0)
            {
                var completeMessage = volumeStatus[volumeLevelCount - 1].Value;
                // A value that does not parse keeps the cached level, but the acknowledgement
                // below is still raised. For example, "0000000000000035" parses to 35.
                if (int.TryParse(volumeStatus[volumeLevelCount - 1].Groups[1].Value, out int volumeLevelReported))
                {
                    ClassLogger.Debug("[{Device}]: Volume Level is [{VolumeLevel}]. ", this, volumeLevelReported);
                    currentVolumeLevel = volumeLevelReported;
                }

                if (completeMessage.StartsWith("*SNVOLU"))
                {
                    ClassLogger.Debug(
                        "[{Device}]: Received Acknowledgement for Volume Change Command. ", this);
                    AckFunctionReceived?.Invoke(this,
                            new MessageResponse
                            {
                                AckFunction = AckFunctions.VolumeStatusAcknowledgementReceived,
                                ResponseMessage = completeMessage
                            });
                }
            }

            // Compares before assigning, so repeated notifications with the same values raise no
            // event.
            if (AudioLevel == currentVolumeLevel && AudioIsMuted == isAudioMuted)
                return;
            AudioLevel = currentVolumeLevel;
            AudioIsMuted = isAudioMuted;
            DestinationAudioFunctionsChanged?.Invoke(this,
                new DestinationAudioFunctionsChangedEventArgs
                {
                    AudioLevel = currentVolumeLevel,
                    AudioIsMuted = isAudioMuted
                });
        }

        public event EventHandler<DestinationInputChangedEventArgs> DestinationInputStateChanged;

        /// <summary>
        /// The setter raises DestinationInputStateChanged on every assignment, even with an
        /// unchanged value, which is why the callers compare first.
        /// </summary>
        public DestinationInputs ActiveInput
        {
            get => _activeInput;
            internal set
            {
                _activeInput = value;
                DestinationInputStateChanged?.Invoke(this,
                    new DestinationInputChangedEventArgs {ActiveInput = _activeInput});
            }
        }

        /// <summary>
        /// Called only with at least one match, since it reads the element at Count - 1.
        /// </summary>
        private void ProcessInputStatus(MatchCollection inputStatus)
        {
            ClassLogger.Debug("[{Device}]: Found [{Count}] Input Status Messages. Processing last one", this,
                inputStatus.Count);
            var lastIndex = inputStatus.Count - 1;
            var completeMessage = inputStatus[lastIndex].Value;
            var stateMessage = inputStatus[lastIndex].Groups[1].Value;
            
            // Starting from the cached input means an unrecognised parameter leaves the input as
            // it was and ends at the early return below.
            var inputFromMessage = ActiveInput;
            switch (stateMessage)
            {
                case "0000000100000001":
                    ClassLogger.Debug("[{Device}]: Input Status is HDMI1. ", this);
                    inputFromMessage = DestinationInputs.Hdmi1;
                    break;
                case "0000000100000002":
                    ClassLogger.Debug("[{Device}]: Input Status is HDMI2. ", this);
                    inputFromMessage = DestinationInputs.Hdmi2;
                    break;
                default:
                    ClassLogger.Debug("[{Device}]: Input Message [{Message}] Couldn't be parsed. ", this,
                        stateMessage);
                    break;
            }

            //Nothing to do
            if (ActiveInput == inputFromMessage)
                return;

            // Raised only when the reported input differs from the cache, so a notification
            // repeating the current input does not complete a pending wait.
            if (completeMessage.StartsWith("*SNINPT"))
            {
                AckFunctionReceived?.Invoke(this,
                    new MessageResponse {ResponseMessage = completeMessage, AckFunction = AckFunctions.InputStatusAcknowledgementReceived});
            }

            ActiveInput = inputFromMessage;
        }


        public event EventHandler<DestinationPowerStateChangedEventArgs> DestinationStateChanged;

        /// <summary>
        /// The setter logs old and new values and raises DestinationStateChanged on every
        /// assignment, including the interim PoweringUp and ShuttingDown states set by the power
        /// methods.
        /// </summary>
        public DestinationPowerState PowerState
        {
            get => _powerState;
            internal set
            {
                ClassLogger.Verbose("[{Device}]: Power State Changed from [{OldState}] to [{NewState}]", this,
                    _powerState, value);
                _powerState = value;
                DestinationStateChanged?.Invoke(this, new DestinationPowerStateChangedEventArgs {PowerState = _powerState});
            }
        }

        /// <summary>
        /// Same flow as ProcessInputStatus: the last match wins, only "0000000000000000" (off) and
        /// "0000000000000001" (on) are recognised, and the acknowledgement and state change happen
        /// only when the state differs from PowerState.
        /// </summary>
        private void ProcessPowerStatus(MatchCollection powerStatus)
        {
            ClassLogger.Debug("[{Device}]: Found [{Count}] Power Status Messages. Processing last one", this,
                powerStatus.Count);
            var lastIndex = powerStatus.Count - 1;
            var completeMessage = powerStatus[lastIndex].Value;
            var stateMessage = powerStatus[lastIndex].Groups[1].Value;

            var powerFromMessage = PowerState;
            switch (stateMessage)
            {
                case "0000000000000000":
                    ClassLogger.Debug("[{Device}]: Power Status is OFF. ", this);
                    powerFromMessage = DestinationPowerState.PowerOff;
                    break;
                case "0000000000000001":
                    ClassLogger.Debug("[{Device}]: Power Status is ON. ", this);
                    powerFromMessage = DestinationPowerState.PowerOn;
                    break;
                default:
                    ClassLogger.Debug("[{Device}]: Power Message [{Message}] Couldn't be parsed. ", this,
                        stateMessage);
                    break;
            }

            //Nothing to do
            if (PowerState == powerFromMessage)
                return;

            if (completeMessage.StartsWith("*SNPOWR"))
            {
                AckFunctionReceived?.Invoke(this,
                    new MessageResponse { ResponseMessage = completeMessage, AckFunction = AckFunctions.PowerStatusAcknowledgementReceived });
            }

            PowerState = powerFromMessage;
        }

        public event EventHandler<DestinationVideoFunctionsChangedEventArgs> DestinationVideoFunctionsChanged;

        /// <summary>
        /// The setter raises DestinationVideoFunctionsChanged on every assignment.
        /// </summary>
        public bool VideoIsMuted
        {
            get => _videoIsMuted;
            internal set
            {
                ClassLogger.Verbose("[{Device}]: Video Mute Status Changed from [{OldStatus}] to [{NewStatus}]",
                    this, _videoIsMuted, value);
                _videoIsMuted = value;
                DestinationVideoFunctionsChanged?.Invoke(this,
                    new DestinationVideoFunctionsChangedEventArgs
                        {VideoIsMuted = _videoIsMuted});
            }
        }


        /// <summary>
        /// Same flow as ProcessPowerStatus for picture-mute notifications: unrecognised values keep
        /// the cache, and nothing is raised when the state is unchanged.
        /// </summary>
        private void ProcessPictureMuteStatus(MatchCollection pictureMuteStatus)
        {
            ClassLogger.Debug("[{Device}]: Found [{MuteCount}] Picture Mute Status Messages. Processing last one", this, pictureMuteStatus.Count);
            var lastIndex = pictureMuteStatus.Count - 1;
            var completeMessage = pictureMuteStatus[lastIndex].Value;
            var stateMessage = pictureMuteStatus[lastIndex].Groups[1].Value;


            var isVideoMuted = VideoIsMuted;
            switch (stateMessage)
            {
                case "0000000000000000":
                    ClassLogger.Debug("[{Device}]: Picture Mute Status is Unmuted. ", this);
                    isVideoMuted = false;
                    break;
                case "0000000000000001":
                    ClassLogger.Debug("[{Device}]: Picture Mute Status is Muted. ", this);
                    isVideoMuted = true;
                    break;
                default:
                    ClassLogger.Debug("[{Device}]: Picture Mute message: [{Message}] could be parsed. ", this,
                        stateMessage);
                    break;
            }

            //Nothing to do
            if (VideoIsMuted == isVideoMuted)
                return;

            if (completeMessage.StartsWith("*SNPMUT"))
            {
                AckFunctionReceived?.Invoke(this,
                    new MessageResponse { ResponseMessage = completeMessage, AckFunction = AckFunctions.VideoMuteStatusAcknowledgementReceived });
            }
            VideoIsMuted = isVideoMuted;
        }
        /// <summary>
        /// Assigning null falls back to the global Serilog logger; whichever logger is used gets
        /// this class's source context attached.
        /// </summary>
        public ILogger ClassLogger
        {
            get => _classLogger;
            set => _classLogger = value?.ForContext<SonySimpleIpDriver>() ?? Log.Logger.ForContext<SonySimpleIpDriver>();
        }

        /// <summary>
        /// Private channel from the Process methods to SendMessageWithResponse. Each waiting send
        /// adds a handler for its own command and removes it once answered, on send failure, or
        /// when the wait ends.
        /// </summary>
        private event EventHandler<MessageResponse> AckFunctionReceived;

        #region Constructor/Destructors

        /// <summary>
        ///     Constructor to create a new bravia driver object
        /// </summary>
        /// <param name="communicationDriver">The driver to use when connecting to the bravia.</param>
        public SonySimpleIpDriver(IDorrorelCommunication communicationDriver)
        {
            // ClassLogger still holds the field initializer's default logger here, as nothing else
            // has been assigned yet.
            ClassLogger.Debug("[{Device}]: Constructing Bravia Simple IP Communication Driver", this);
            _communicationDriver = communicationDriver;
            // Attached once per instance. Register and Unregister only connect and disconnect, so
            // the handler stays attached across re-registration.
            _communicationDriver.DataReceived += CommunicationDriverOnDataReceived;
            _communicationDriver.ConnectionChanged += (sender, args) =>
            {
                ClassLogger.Debug("[{Device}]: Connection To Communications Adapter Changed to [{ConnectionStatus}]",
                    this, args.IsConnected);
            };
            SetResetBufferTimer();


            // Only wires the timer handler; the timer is first started by
            // CommunicationDriverOnDataReceived.
            void SetResetBufferTimer()
            {
                _resetBufferTimer.Elapsed += (_, __) =>
                {
                    ClassLogger.Verbose("[{Device}]: Buffer timer triggered", this);
                    if (_buffer.Length <= 0)
                        return;
                    ClassLogger.Information("[{Device}]: Buffer Timer Elapsed. Buffer not empty. Clearing Buffer", this);
                    _buffer.Clear();
                };
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The instance is passed as the {Device} log argument, so this text is what every log line
        /// shows for it.
        /// </summary>
        public override string ToString()
        {
            return "Bravia Display";
        }      
        #endregion


        #region Driver Requirements

        /// <summary>
        /// Runs on whatever thread the transport raises DataReceived on; the lock processes one
        /// chunk at a time.
        /// </summary>
        private void CommunicationDriverOnDataReceived(object sender, DataReceivedEventArgs dataReceived)
        {
            lock (_receiveProcessLock)
            {
                ClassLogger.Debug("[{Device}]: Received [{MessageLength}] bytes", this, dataReceived.String.Length);
                ClassLogger.Verbose("-->[{MessageToProcess}]", dataReceived.String);

                // Every pattern is run against the buffer: the text kept from earlier chunks, then
                // this chunk. A notification split across two chunks is matched once its "\n" comes.
                _buffer.Append(dataReceived.String);
                var received = _buffer.ToString();
                // Processing order is power, input, audio, then picture mute. Within each kind,
                // only the last complete notification in the buffer is applied.
                var powerStatus = Regex.Matches(received, POWER_STATUS, RegexOptions.Multiline);
                if (powerStatus.Count > 0)
                {
                    ProcessPowerStatus(powerStatus);
                }

                var inputStatus = Regex.Matches(received, INPUT_STATUS, RegexOptions.Multiline);
                if (inputStatus.Count > 0)
                {
                    ProcessInputStatus(inputStatus);
                }

                var audioMute = Regex.Matches(received, AUDIO_MUTE_STATUS, RegexOptions.Multiline);
                var volumeLevel = Regex.Matches(received, VOLUME_STATUS, RegexOptions.Multiline);
                // Runs if either kind matched, since ProcessAudioStatus handles an empty
                // collection for the other.
                if (audioMute.Count > 0 || volumeLevel.Count > 0)
                {
                    ProcessAudioStatus(audioMute,volumeLevel);
                }

                var pictureMute = Regex.Matches(received, PICTURE_MUTE_STATUS, RegexOptions.Multiline);
                if (pictureMute.Count > 0)
                {
                    ProcessPictureMuteStatus(pictureMute);
                }


                // Only the text after the last "\n", an unfinished notification, stays for the next
                // chunk; the reset buffer timer clears it if no more data comes within 5 seconds.
                _buffer.Clear();
                // For example, "*SNPOWR0000000000000001\n*SNIN" keeps "*SNIN". With no newline at
                // all, LastIndexOf gives -1, so the whole text is kept.
                _buffer.Append(received.Substring(received.LastIndexOf('\n') + 1));
                // Stop then Start restarts the five-second countdown from this chunk.
                _resetBufferTimer.Stop();
                _resetBufferTimer.Start();
            }
        }      
        #region Destination Control Methods
        /// <summary>
        ///     Used to register a device controller against the destinationloader
        /// </summary>
        public void Register()
        {
            // A second Register while registered does nothing, so Connect runs once per
            // registration.
            if (_registered)
                return;
            _registered = true;
            // A fresh token source replaces one a previous Unregister cancelled; with the old
            // token every semaphore wait would fail at once.
            _cancelActivities = new CancellationTokenSource();
            ClassLogger.Debug("[{Device}]: Registering Bravia Simple IP Communication Driver", this);
            _communicationDriver.Connect();
        }

        /// <summary>
        ///     Used to unregister a driver and clean up any objects/threads/tasks
        /// </summary>
        public void Unregister()
        {
            // Clearing the flag first makes new sends fail fast, and the cancel below aborts sends
            // waiting on the semaphore or in the post-acknowledgement delay. A send already
            // waiting for its answer runs on until acknowledgement or timeout, then returns false
            // because this flag is false.
            _registered = false;
            // CurrentCount counts free slots: 1 when no command holds the semaphore, 0 when one
            // does.
            ClassLogger.Debug(
                "[{Device}]: Unregistering Bravia Simple IP Communication Driver. Commands Waiting {Number}", this,
                _messageInProgress.CurrentCount);
            _communicationDriver.Disconnect();
            _cancelActivities.Cancel();
        }
        /// <summary>
        /// Sends without waiting for an answer. It holds the semaphore only around the synchronous
        /// Send, so it still queues behind a SendMessageWithResponse that is waiting for its
        /// acknowledgement.
        /// </summary>
        private void SendMessage(string message)
        {
            if (!_registered)
            {
                ClassLogger.Warning("[{Device}]: Not Connected. Message: [{Message}] not sent", this, message);
                return;
            }

            //In case we are sending commands too fast
            try
            {
                // Blocking wait: the calling thread is held until the slot frees or Unregister
                // cancels the token.
                _messageInProgress.Wait(_cancelActivities.Token);
            }
            catch (OperationCanceledException)
            {
                ClassLogger.Warning("[{Device}]: Operation Cancelled: [{Message}] not sent", this, message);
                return; //We should never hit this, but in case the driver is unloaded and a task request queued to send, watch for the cancellation
            }


            try
            {
                ClassLogger.Debug("[{Device}]: Sending message {Message}", this, message);
                _communicationDriver.Send(message);
            }
            catch (Exception ex)
            {
                // Errors raised after Unregister are not logged.
                if (_cancelActivities.IsCancellationRequested)
                    return;
                ClassLogger.Debug("[{Device}]: Error while sending message {Error}", this, ex.Message);
            }
            finally
            {
                _messageInProgress.Release();
            }
        }

        /// <summary>
        /// Returns true only when the matching acknowledgement arrives within responseTimeout
        /// milliseconds (default 10000) and the WaitBetweenMessages delay then completes. Failures
        /// are reported as false to the set methods, which turn them into TimeoutException.
        /// </summary>
        private async Task<bool> SendMessageWithResponse(string message, AckFunctions ackFunctionToReceive,
            int responseTimeout = 10000)
        {
            if (!_registered)
            {
                ClassLogger.Warning("[{Device}]: Not Connected. Message: [{Message}] not sent", this, message);
                return false;
            }

            //In case we are sending commands too fast
            try
            {
                // The slot is held across the send, the wait for the answer and the delay, so the
                // next command does not start until this one is answered or timed out.
                await _messageInProgress.WaitAsync(_cancelActivities.Token);
            }
            catch (OperationCanceledException)
            {
                ClassLogger.Warning("[{Device}]: Operation Cancelled: [{Message}] not sent", this, message);
                return false; //We should never hit this, but in case the driver is unloaded and a task request queued to send, watch for the cancellation
            }


            try
            {
                var getMessageTask = new TaskCompletionSource<bool>(_cancelActivities.Token);
                // The timeout is a token source that cancels itself after responseTimeout. Its
                // registration completes the timeout task, which races the acknowledgement in
                // Task.WhenAny.
                var tokenSource = new CancellationTokenSource(responseTimeout);
                var timeout = new TaskCompletionSource<bool>();
                var timeoutRegistration = tokenSource.Token
                    .Register(() => timeout.SetResult(true));

                // Runs on the receiving thread, inside _receiveProcessLock, whenever a Process
                // method raises an acknowledgement.
                void MonitorResponse(object sender, MessageResponse response)
                {
                    //We're looking for a specific ack message type(based on the command sent)
                    if (response.AckFunction != ackFunctionToReceive)
                        return;

                    //The response should match the message we sent, converting the SC(set command) to SN(Set Notify)
                    var expectedResponseStart = message.Replace("*SC", "*SN").Replace("\n", "");
                    // For "*SCPMUT0000000000000001\n" the expected text is
                    // "*SNPMUT0000000000000001", which is the regex match value without the
                    // newline.
                    if (response.ResponseMessage != expectedResponseStart) return;
                    getMessageTask.SetResult(true);
                    // Unsubscribes itself so later acknowledgements of the same kind are not
                    // delivered here.
                    AckFunctionReceived -= MonitorResponse;
                }

                // Subscribed before sending so an answer that arrives immediately is not missed.
                AckFunctionReceived += MonitorResponse;

                var messageTask = getMessageTask.Task;

                try
                {
                    ClassLogger.Debug("[{Device}]: Sending message {Message}", this, message);
                    await _communicationDriver.SendAsync(message);
                }
                catch (Exception ex)
                {
                    // On send failure the handler and timeout are released here, because the
                    // cleanup after the wait is not reached.
                    AckFunctionReceived -= MonitorResponse;
                    timeoutRegistration.Dispose();
                    tokenSource.Dispose();
                    if (_cancelActivities.IsCancellationRequested)
                        return false;
                    ClassLogger.Debug("[{Device}]: Error while sending message {Error}", this, ex.Message);
                    return false;
                }

                var messageReturned = await Task.WhenAny(messageTask, timeout.Task);
                // Whatever the outcome, the handler and the timeout are no longer needed.
                AckFunctionReceived -= MonitorResponse;
                timeoutRegistration.Dispose();
                tokenSource.Dispose();

                //We need to be connected still
                if (!_registered)
                    return false;

                //If we timed out
                if (messageReturned == timeout.Task)
                {
                    ClassLogger.Warning("[{Device}] Timed Out waiting for response on message {Message}", this,
                        message);
                    // A timeout also discards any partial text in the receive buffer, so the next
                    // answer starts from an empty buffer.
                    _buffer.Clear();
                    return false;
                }

                //Something is wrong with the content
                if (!messageTask.Result)
                {
                    ClassLogger.Warning("[{Device}]: Bad Command was sent", this);
                    return false;
                }


                //In case the device needs a break, we wait some time before returning
                try
                {
                    // The delay runs before the semaphore is released, so consecutive commands are
                    // spaced by at least WaitBetweenMessages milliseconds after each
                    // acknowledgement.
                    await Task.Delay(WaitBetweenMessages, _cancelActivities.Token);
                }
                catch (OperationCanceledException)
                {
                    return false; //We should never hit this, but in case the driver is unloaded, a task request queued to send, watch for the cancellation
                }

                return true;
            }
            finally
            {
                // Released on every path once the slot was taken, including the early returns
                // above.
                _messageInProgress.Release();
            }
        }
        #endregion
        #endregion

    }
}
