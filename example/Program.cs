// Captures a device, plays it back and sets its recording level, as a client of the library does:
//   dotnet run --project example -- <device path> <device name> [seconds]
using System;
using System.Globalization;
using System.Threading;
using Cameras.AudioGrabber;

// Opens a stateful audio grabber for the device path and name given on the command line and logs
// every grabber event, while the main thread drives capture. The event handlers open two
// ManualResetEventSlim gates. The main thread waits until capture starts or fails. It then turns
// on playback, sets the volume level to 50, sleeps for the given number of seconds, turns playback
// off, stops capture and waits for the stop event. A failure skips all of that, and the exit code
// reports it.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <device path> <device name> [seconds]");
    // Exit code 2 marks a usage error, apart from 1 for a failed capture and 0 for success.
    return 2;
}

// Defaults to 2 seconds; a third argument that is not a number makes int.Parse throw.
var seconds = args.Length > 2 ? int.Parse(args[2], CultureInfo.InvariantCulture) : 2;
var started = new ManualResetEventSlim();
var ended = new ManualResetEventSlim();
var failed = false;
long grabbed = 0;

using (var grabber = Factory.Instance.CreateStatefulAudioGrabber(args[0], args[1]))
{
    grabber.StateChanged += (s, e) => Console.WriteLine("state: " + e.NewState.ID);
    grabber.AudioCapturingStarted += (s, e) =>
    {
        var format = grabber.WaveFormat;
        Console.WriteLine("capture started: {0} Hz, {1} bits, {2} channels", format.SampleRate, format.BitsPerSample, format.Channels);
        started.Set();
    };
    // Interlocked keeps the running total consistent if this event is raised on a different thread
    // from the one that reads the total at the end.
    grabber.NewAudioSampleGrabbed += (s, e) => Console.WriteLine("grabbed {0} bytes", Interlocked.Add(ref grabbed, e.BufferLength));
    grabber.AudioCapturingStopped += (s, e) =>
    {
        Console.WriteLine("capture stopped");
        ended.Set();
    };
    grabber.AudioCapturingFailed += (s, e) =>
    {
        Console.WriteLine("capture failed: " + e.Reason);
        // Setting both gates lets the main thread pass started.Wait and skip ended.Wait, so a
        // failure before or during capture does not leave it waiting.
        failed = true;
        started.Set();
        ended.Set();
    };
    grabber.EnablePlaybackFailed += (s, e) => Console.WriteLine("enabling playback failed");
    grabber.PlaybackFailed += (s, e) => Console.WriteLine("playback failed: " + e.Reason);
    grabber.PlaybackStarted += (s, e) => Console.WriteLine("playback started");
    grabber.PlaybackStopped += (s, e) => Console.WriteLine("playback stopped");

    grabber.StartCapture();
    started.Wait();
    if (!failed)
    {
        grabber.EnablePlayback(true);
        grabber.ChangeVolumeLevel(50);
        Console.WriteLine("volume level: " + grabber.VolumeLevel);

        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        grabber.EnablePlayback(false);
        if (grabber.State == AudioGrabberState.Capturing)
        {
            grabber.StopCapture();
        }
        ended.Wait();
    }

    Console.WriteLine("total grabbed: {0} bytes; state: {1}", Interlocked.Read(ref grabbed), grabber.State);
}

return failed ? 1 : 0;
