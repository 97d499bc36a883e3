using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Cameras.AudioGrabber;
using Xunit;

// AUDIO_DEVICES is process-wide: tests that set it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cameras.AudioGrabber.Tests
{
    /// <summary>
    /// A test's own AUDIO_DEVICES folder, set for the process while the test runs.
    /// </summary>
    internal sealed class DevicesFolder : IDisposable
    {
        /// <summary>
        /// Each instance gets a new, unique temp folder. The field runs before the constructor, so
        /// the folder exists before the variable names it.
        /// </summary>
        public readonly string Path = Directory.CreateTempSubdirectory("audio-devices").FullName;

        public DevicesFolder()
        {
            // The variable is process-wide, which is why parallel runs are turned off above.
            Environment.SetEnvironmentVariable("AUDIO_DEVICES", Path);
        }

        public string Speakers
        {
            // Reading this creates the speakers subfolder, which plugs in the one playback device.
            // Tests read it only when they want speakers. Reading it again keeps the existing
            // folder.
            get { return Directory.CreateDirectory(System.IO.Path.Combine(Path, "speakers")).FullName; }
        }

        /// <summary>
        /// Writes a 44.1 kHz 16-bit stereo microphone of a quarter second of <see cref="Sound"/>; returns its device path.
        /// </summary>
        public string AddMicrophone(string name)
        {
            // Path is a full path, so this matches the entries the stub lists from
            // Path.GetFullPath. It also serves as the device path the stub looks up.
            var devicePath = System.IO.Path.Combine(Path, name + ".wav");
            using (var writer = new NAudio.Wave.WaveFileWriter(devicePath, new NAudio.Wave.WaveFormat(44100, 16, 2)))
            {
                // AverageBytesPerSecond is 44100 × 2 channels × 2 bytes = 176400, so a quarter is
                // 44100 bytes.
                var sound = Sound(writer.WaveFormat.AverageBytesPerSecond / 4);
                writer.Write(sound, 0, sound.Length);
            }
            return devicePath;
        }

        /// <summary>
        /// Bytes with no zero among them, so that silence padding is told apart from sound.
        /// </summary>
        public static byte[] Sound(int length)
        {
            var sound = new byte[length];
            // Values run 1 to 251 and repeat every 251 bytes.
            for (var i = 0; i < length; i++)
                sound[i] = (byte)(1 + i % 251);
            return sound;
        }

        public void Dispose()
        {
            // The variable is cleared before the folder goes, so no later test sees a path that no
            // longer exists.
            Environment.SetEnvironmentVariable("AUDIO_DEVICES", null);
            Directory.Delete(Path, true);
        }
    }

    /// <summary>
    /// Records what a grabber raises, in order: new states, events and their reasons, and the grabbed bytes.
    /// </summary>
    internal sealed class Recorder
    {
        /// <summary>
        /// Handlers run on the grabber's threads; the test thread takes from this collection with a
        /// timeout.
        /// </summary>
        private readonly BlockingCollection<string> _raised = new BlockingCollection<string>();
        private readonly MemoryStream _samples = new MemoryStream();

        public readonly List<string> Seen = new List<string>();

        public Recorder(IStatefulAudioGrabber grabber)
        {
            grabber.StateChanged += (s, e) => _raised.Add(e.NewState.ID.ToString());
            grabber.AudioCapturingStarted += (s, e) => _raised.Add("CapturingStarted");
            grabber.AudioCapturingStopped += (s, e) => _raised.Add("CapturingStopped");
            grabber.AudioCapturingFailed += (s, e) => _raised.Add("CapturingFailed " + e.Reason);
            grabber.EnablePlaybackFailed += (s, e) => _raised.Add("EnablePlaybackFailed");
            grabber.PlaybackFailed += (s, e) => _raised.Add("PlaybackFailed " + e.Reason);
            grabber.PlaybackStarted += (s, e) => _raised.Add("PlaybackStarted");
            grabber.PlaybackStopped += (s, e) => _raised.Add("PlaybackStopped");
            grabber.NewAudioSampleGrabbed += (s, e) =>
            {
                // The lock guards the stream, because Samples can be read on the test thread while
                // a buffer is being written.
                lock (_samples)
                    _samples.Write(e.Buffer, 0, e.BufferLength);
                // The marker is added only after the bytes are stored, so once WaitFor sees
                // "Sample", those bytes are already in Samples.
                _raised.Add("Sample");
            };
        }

        public byte[] Samples
        {
            get { lock (_samples) return _samples.ToArray(); }
        }

        /// <summary>
        /// Waits up to 5 seconds for the next <paramref name="name"/>; returns all seen so far but samples.
        /// </summary>
        public List<string> WaitFor(string name)
        {
            // The deadline is set once per call, so skipping other entries cannot stretch the wait
            // past 5 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            string raised;
            do
            {
                // Remaining time is clamped at zero, because TryTake throws on a negative TimeSpan
                // other than -1 ms.
                if (!_raised.TryTake(out raised, TimeSpan.FromTicks(Math.Max(0, (deadline - DateTime.UtcNow).Ticks))))
                    throw new TimeoutException(name + " not raised; seen: " + string.Join(", ", Seen));
                // Samples stay out of Seen, so the order assertions do not depend on how many
                // buffers arrived.
                if (raised != "Sample")
                    Seen.Add(raised);
            } while (raised != name);
            return Seen;
        }
    }
}
