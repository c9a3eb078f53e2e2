using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dorrorel_Core.Interfaces.Destinations;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Stubs;
using Xunit;

namespace RenvaLio.Tests
{
    public class SonySimpleIpDriverTests
    {
        private readonly DisplayStandIn _display = new DisplayStandIn();
        private readonly SonySimpleIpDriver _driver;

        /// <summary>
        /// Every chunk the display sends: a command that goes out always gets an answer
        /// </summary>
        private readonly ConcurrentQueue<string> _fromDisplay = new ConcurrentQueue<string>();

        public SonySimpleIpDriverTests()
        {
            // Subscribed before the driver exists, so this handler runs ahead of any DataReceived
            // handler the driver adds later.
            _display.DataReceived += (_, args) => _fromDisplay.Enqueue(args.String);
            _driver = new SonySimpleIpDriver(_display);
            _driver.Register();
        }

        /// <summary>
        /// All chunks are joined in arrival order; tests only use Contains on it, so how replies
        /// were split into chunks does not matter.
        /// </summary>
        private string Received => string.Concat(_fromDisplay);

        [Fact]
        public async Task RegisterConnectsAndUnregisterRefusesCommandsUntilRegisteredAgain()
        {
            var connections = new List<bool>();
            _display.ConnectionChanged += (_, args) => connections.Add(args.IsConnected);

            // After Unregister a command fails with TimeoutException and sends nothing, and the
            // power state stays PowerOff.
            _driver.Unregister();
            await Assert.ThrowsAsync<TimeoutException>(() => _driver.PowerOnAsync());
            Assert.Equal(DestinationPowerState.PowerOff, _driver.PowerState);
            Assert.Empty(_fromDisplay);

            _driver.Register();
            await _driver.PowerOnAsync();
            Assert.Equal(DestinationPowerState.PowerOn, _driver.PowerState);
            // The list records only events after the subscription at 400, so the constructor's
            // Register is missing: false comes from Unregister, true from Register.
            Assert.Equal(new[] { false, true }, connections);
        }

        [Fact]
        public async Task UnregisterCancelsTheCommandsThatWait()
        {
            // Neither task is awaited, so the second command is issued while the first is
            // unfinished; Unregister must fault both.
            var inFlight = _driver.PowerOnAsync();
            var waiting = _driver.SetInputAsync(DestinationInputs.Hdmi1);
            _driver.Unregister();

            await Assert.ThrowsAsync<TimeoutException>(() => waiting);
            await Assert.ThrowsAsync<TimeoutException>(() => inFlight);
        }

        [Fact]
        public async Task PowerFollowsTheDisplaysNotification()
        {
            var states = new List<DestinationPowerState>();
            var poweredOn = new TaskCompletionSource<bool>();
            _driver.DestinationStateChanged += (_, args) =>
            {
                states.Add(args.PowerState);
                if (args.PowerState == DestinationPowerState.PowerOn)
                    poweredOn.TrySetResult(true);
            };

            _driver.PowerOn();
            await poweredOn.Task.WaitAsync(TimeSpan.FromSeconds(5));
            await _driver.PowerOffAsync();

            // The expected order has each transitional state, raised when the command goes out,
            // before the final state from the notification.
            Assert.Equal(new[]
            {
                DestinationPowerState.PoweringUp, DestinationPowerState.PowerOn,
                DestinationPowerState.ShuttingDown, DestinationPowerState.PowerOff
            }, states);
            Assert.Contains("*SNPOWR0000000000000001\n", Received);
            Assert.Contains("*SNPOWR0000000000000000\n", Received);
        }

        [Fact]
        public async Task InputFollowsTheDisplaysNotificationAndOnlyHdmi1And2AreSent()
        {
            var inputs = new List<DestinationInputs>();
            _driver.DestinationInputStateChanged += (_, args) => inputs.Add(args.ActiveInput);

            await _driver.SetInputAsync(DestinationInputs.Hdmi2);
            Assert.Equal(DestinationInputs.Hdmi2, _driver.ActiveInput);
            Assert.Equal(new[] { DestinationInputs.Hdmi2 }, inputs);
            // The test expects Hdmi2 to go out as this sixteen-digit value.
            Assert.Contains("*SNINPT0000000100000002\n", Received);

            // The queue is cleared so the empty check covers only the Hdmi3 call, which must throw
            // before anything is sent.
            _fromDisplay.Clear();
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _driver.SetInputAsync(DestinationInputs.Hdmi3));
            Assert.Empty(_fromDisplay);
        }

        [Fact]
        public async Task VolumeIsClampedBeforeItIsComparedAndFollowsTheNotification()
        {
            var levels = new List<int>();
            _driver.DestinationAudioFunctionsChanged += (_, args) => levels.Add(args.AudioLevel);

            await _driver.SetAudioLevelAsync(40);
            // 150 is clamped to 100, and the levels list shows one event per change: [40, 100].
            await _driver.SetAudioLevelAsync(150);
            Assert.Equal(100, _driver.AudioLevel);
            Assert.Equal(new[] { 40, 100 }, levels);
            Assert.Contains("*SNVOLU0000000000000100\n", Received);

            _fromDisplay.Clear();
            // Not awaited on purpose: 150 clamps to the 100 already held, so the task must already
            // be complete and nothing is sent.
            Assert.True(_driver.SetAudioLevelAsync(150).IsCompletedSuccessfully);
            Assert.Empty(_fromDisplay);
        }

        [Fact]
        public async Task AudioMuteFollowsTheDisplaysNotification()
        {
            var muted = new List<bool>();
            _driver.DestinationAudioFunctionsChanged += (_, args) => muted.Add(args.AudioIsMuted);

            await _driver.SetAudioMuteAsync(true);

            Assert.True(_driver.AudioIsMuted);
            Assert.Equal(new[] { true }, muted);
            Assert.Contains("*SNAMUT0000000000000001\n", Received);
        }

        [Fact]
        public async Task PictureMuteFollowsTheDisplaysNotification()
        {
            var muted = new List<bool>();
            _driver.DestinationVideoFunctionsChanged += (_, args) => muted.Add(args.VideoIsMuted);

            await _driver.SetVideoMuteAsync(true);

            Assert.True(_driver.VideoIsMuted);
            Assert.Equal(new[] { true }, muted);
            Assert.Contains("*SNPMUT0000000000000001\n", Received);
        }

        [Fact]
        public void TheDisplaysOwnReportsUpdateTheState()
        {
            var audioEvents = 0;
            _driver.DestinationAudioFunctionsChanged += (_, __) => audioEvents++;

            // Report raises DataReceived on the calling thread, so the asserts need no wait. The
            // chunk has two volume notifications, 10 then 35; the last one wins, and the test
            // expects a single audio event for the whole chunk.
            _display.Report("*SNPOWR0000000000000001\n*SNINPT0000000100000001\n*SNAMUT0000000000000001\n" +
                            "*SNVOLU0000000000000010\n*SNVOLU0000000000000035\n*SNPMUT0000000000000001\n");

            Assert.Equal(DestinationPowerState.PowerOn, _driver.PowerState);
            Assert.Equal(DestinationInputs.Hdmi1, _driver.ActiveInput);
            Assert.True(_driver.AudioIsMuted);
            Assert.Equal(35, _driver.AudioLevel);
            Assert.True(_driver.VideoIsMuted);
            Assert.Equal(1, audioEvents);

            _display.Report("*SNPOWRxxxxxxxxxxxxxxxx\n*SNINPTxxxxxxxxxxxxxxxx\n*SNVOLUxxxxxxxxxxxxxxxx\n");

            Assert.Equal(DestinationPowerState.PowerOn, _driver.PowerState);
            Assert.Equal(DestinationInputs.Hdmi1, _driver.ActiveInput);
            Assert.Equal(35, _driver.AudioLevel);
            Assert.Equal(1, audioEvents);
        }

        [Fact]
        public async Task ACommandForTheStateTheDriverHasSendsNothing()
        {
            // Each value equals the driver's starting state (PowerOff, None, level 0, both
            // unmuted), so the driver must send none of these commands.
            await _driver.PowerOffAsync();
            await _driver.SetInputAsync(DestinationInputs.None);
            await _driver.SetAudioLevelAsync(0);
            await _driver.SetAudioMuteAsync(false);
            await _driver.SetVideoMuteAsync(false);

            Assert.Empty(_fromDisplay);
        }

        [Fact]
        public async Task TheDriverLogsThroughTheLoggerItIsHanded()
        {
            var sink = new CollectingSink();
            // Verbose level, so every event the driver writes reaches the sink.
            _driver.ClassLogger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(sink).CreateLogger();

            await _driver.PowerOnAsync();
            Assert.Contains(sink.Events, e => e.MessageTemplate.Text == "[{Device}]: Sending Power On Command");
            Assert.All(sink.Events, e => Assert.Equal("\"RenvaLio.SonySimpleIpDriver\"", e.Properties["SourceContext"].ToString()));

            var written = sink.Events.Count;
            // Setting null must not leave the getter null, and the handed logger must no longer be
            // used: the sink count stays the same.
            _driver.ClassLogger = null;
            await _driver.PowerOffAsync();
            Assert.NotNull(_driver.ClassLogger);
            Assert.Equal(written, sink.Events.Count);
        }

        private class CollectingSink : ILogEventSink
        {
            public readonly List<LogEvent> Events = new List<LogEvent>();

            public void Emit(LogEvent logEvent)
            {
                // Emit can run on a thread other than the test's, so adds are locked.
                lock (Events)
                    Events.Add(logEvent);
            }
        }
    }
}
