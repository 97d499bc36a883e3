// Stand-in for NAudio.WinMM's WaveOut and WaveOutEvent (winmm.dll), which this Linux machine lacks:
// the speakers folder in the AUDIO_DEVICES folder is the playback device, and what it plays is
// written in real time to speakers/playback.wav (see README.md).
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Stubs;

namespace NAudio.Wave
{
    /// <summary>
    /// Play opens speakers/playback.wav and starts a thread. On each 100 ms tick, that thread reads
    /// a buffer from the provider and appends it to the file. When Stop is called or the speakers
    /// folder disappears, the thread closes the file, sets PlaybackState to Stopped and raises
    /// PlaybackStopped with any error.
    /// </summary>
    public static class WaveOut
    {
        public static int DeviceCount
        {
            get { return AudioDevicesFolder.SpeakersFolder() == null ? 0 : 1; }
        }
    }

    public class WaveOutEvent : IWavePlayer
    {
        private IWaveProvider _waveProvider;
        private ManualResetEvent _stop;
        private Thread _playbackThread;

        public float Volume { get; set; }

        public PlaybackState PlaybackState { get; private set; }

        public WaveFormat OutputWaveFormat
        {
            get { return _waveProvider.WaveFormat; }
        }

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public void Init(IWaveProvider waveProvider)
        {
            _waveProvider = waveProvider;
        }

        public void Play()
        {
            var speakers = AudioDevicesFolder.SpeakersFolder();
            if (speakers == null)
            {
                throw new MmException(MmResult.BadDeviceId, "waveOutOpen");
            }

            var writer = new WaveFileWriter(Path.Combine(speakers, "playback.wav"), _waveProvider.WaveFormat);
            var stop = _stop = new ManualResetEvent(false);
            PlaybackState = PlaybackState.Playing;
            _playbackThread = new Thread(() => Playback(speakers, writer, stop)) { IsBackground = true };
            _playbackThread.Start();
        }

        private void Playback(string speakers, WaveFileWriter writer, WaitHandle stop)
        {
            var clock = Stopwatch.StartNew();
            long buffers = 0;
            var buffer = new byte[_waveProvider.WaveFormat.ConvertLatencyToByteSize(100)];
            Exception error = null;

            while (AudioDevicesFolder.WaitForNextBuffer(clock, ref buffers, stop))
            {
                if (!Directory.Exists(speakers))
                {
                    error = new MmException(MmResult.NoDriver, "waveOutWrite");
                    break;
                }

                writer.Write(buffer, 0, _waveProvider.Read(buffer, 0, buffer.Length));
            }

            writer.Dispose();
            PlaybackState = PlaybackState.Stopped;

            var playbackStopped = PlaybackStopped;
            if (playbackStopped != null)
                playbackStopped(this, new StoppedEventArgs(error));
        }

        /// <summary>
        /// Does nothing in this stub, whereas NAudio's Pause halts output and sets PlaybackState to
        /// Paused.
        /// </summary>
        public void Pause()
        {
        }

        /// <summary>
        /// Ends playback; playback.wav is complete when it returns.
        /// </summary>
        public void Stop()
        {
            if (_stop == null)
                return;

            _stop.Set();
            if (_playbackThread != Thread.CurrentThread)
                _playbackThread.Join();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
