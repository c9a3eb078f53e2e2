// Does the framework's part, on the display stand-in: creates the driver with a link, hands it the
// logger, registers it, then commands it with the lines typed on standard input.
using System;
using System.Threading.Tasks;
using Dorrorel_Core.Interfaces.Destinations;
using Dorrorel_Core.Interfaces.Global;
using RenvaLio;
using Serilog;
using Stubs;

// Serilog's global logger, at Debug level and writing to the console, is handed to the driver at
// 18 so its log lines appear among the printed events.
Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();

// The driver runs over DisplayStandIn, which answers set commands itself, so the example needs no
// real display or link.
var driver = new SonySimpleIpDriver(new DisplayStandIn());
// One object seen through three framework interfaces; the command loop only uses the display view.
IDorrorelLogger logger = driver;
IDorrorelRegistration registration = driver;
IDorrorelDisplay display = driver;
logger.ClassLogger = Log.Logger;
// Each handler prints one change event; they are attached before Register, so events raised from
// then on are printed.
display.DestinationStateChanged += (_, args) => Console.WriteLine($"power {args.PowerState}");
display.DestinationInputStateChanged += (_, args) => Console.WriteLine($"input {args.ActiveInput}");
display.DestinationAudioFunctionsChanged += (_, args) =>
    Console.WriteLine($"audio level {args.AudioLevel} muted {args.AudioIsMuted}");
display.DestinationVideoFunctionsChanged += (_, args) => Console.WriteLine($"video muted {args.VideoIsMuted}");
registration.Register();

string line;
while ((line = Console.ReadLine()) != null)
{
    // Trim, lower-case and split on spaces with empty entries dropped, so "  Power   ON " becomes
    // ["power", "on"] and matches the power case.
    var words = line.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Null marks an unrecognised line: a wrong word count, an unknown command, or a second word
    // that fails its case's guard.
    Task command = null;
    if (words.Length == 2)
    {
        // on is true only for "on"; onOrOff guards power, mute and picture, so "mute maybe" falls
        // through to the help text.
        var on = words[1] == "on";
        var onOrOff = on || words[1] == "off";
        switch (words[0])
        {
            case "power" when onOrOff:
                command = on ? display.PowerOnAsync() : display.PowerOffAsync();
                break;
            // ignoreCase lets the lower-cased "hdmi1" parse as Hdmi1; "hdmi3" and "none" parse
            // too, and Hdmi3 is rejected by the driver with ArgumentOutOfRangeException, caught
            // below.
            case "input" when Enum.TryParse(words[1], true, out DestinationInputs input):
                command = display.SetInputAsync(input);
                break;
            // Any integer is passed on unchecked, including 150 or -5; the driver does the
            // clamping (see the volume test).
            case "volume" when int.TryParse(words[1], out var level):
                command = display.SetAudioLevelAsync(level);
                break;
            case "mute" when onOrOff:
                command = display.SetAudioMuteAsync(on);
                break;
            case "picture" when onOrOff:
                command = display.SetVideoMuteAsync(on);
                break;
        }
    }

    if (command == null)
    {
        Console.WriteLine("commands: power on|off, input <Hdmi1|Hdmi2>, volume <0-100>, mute on|off, picture on|off");
        continue;
    }

    // Only timeouts and out-of-range values are printed and the loop goes on; any other exception
    // ends the program.
    try
    {
        await command;
    }
    catch (Exception ex) when (ex is TimeoutException || ex is ArgumentOutOfRangeException)
    {
        Console.WriteLine(ex.Message);
    }
}

// ReadLine gives null when standard input ends, and only then is the driver unregistered and the
// log flushed.
registration.Unregister();
Log.CloseAndFlush();
