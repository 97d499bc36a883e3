// Stand-in for NAudio.WinMM's WaveInEvent (winmm.dll), which this Linux machine lacks: records the
// device's .wav file in the AUDIO_DEVICES folder in real time, looping at its end (see README.md).
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.Mixer;
using Stubs;

namespace NAudio.Wave
{
    /// <summary>
    /// StartRecording reads the device's whole file and starts a thread. It throws MmException when
    /// the file is missing or its format differs from WaveFormat. The thread raises DataAvailable
    /// with a 100 ms buffer on each clock tick. It stops on StopRecording or when the file
    /// disappears, then raises RecordingStopped with any error.
    /// </summary>
    public class WaveInEvent : IWaveIn
    {
        private ManualResetEvent _stop;

        public int DeviceNumber { get; set; }

        /// <summary>
        /// Null until set in this stub, unlike NAudio, whose constructor starts it at 8 kHz, 16-bit
        /// mono.
        /// </summary>
        public WaveFormat WaveFormat { get; set; }

        public event EventHandler<WaveInEventArgs> DataAvailable;

        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            var file = AudioDevicesFolder.CaptureDeviceFile(DeviceNumber);
            if (file == null)
            {
                throw new MmException(MmResult.BadDeviceId, "waveInOpen");
            }

            byte[] sound;
            using (var reader = new WaveFileReader(file))
            {
                if (!reader.WaveFormat.Equals(WaveFormat))
                {
                    throw new MmException(MmResult.WaveBadFormat, "waveInOpen");
                }

                sound = new byte[reader.Length];
                reader.Read(sound, 0, sound.Length);
            }

            var stop = _stop = new ManualResetEvent(false);
            new Thread(() => Record(file, sound, stop)) { IsBackground = true }.Start();
        }

        private void Record(string file, byte[] sound, WaitHandle stop)
        {
            var clock = Stopwatch.StartNew();
            long buffers = 0;
            long position = 0;
            Exception error = null;

            while (AudioDevicesFolder.WaitForNextBuffer(clock, ref buffers, stop))
            {
                if (!File.Exists(file))
                {
                    error = new MmException(MmResult.NoDriver, "waveInAddBuffer");
                    break;
                }

                var buffer = new byte[WaveFormat.ConvertLatencyToByteSize(100)];
                for (var i = 0; i < buffer.Length; i++, position++)
                {
                    buffer[i] = sound[position % sound.Length];
                }

                var dataAvailable = DataAvailable;
                if (dataAvailable != null)
                    dataAvailable(this, new WaveInEventArgs(buffer, buffer.Length));
            }

            var recordingStopped = RecordingStopped;
            if (recordingStopped != null)
                recordingStopped(this, new StoppedEventArgs(error));
        }

        public void StopRecording()
        {
            if (_stop != null)
                _stop.Set();
        }

        /// <summary>
        /// The device's recording level control.
        /// </summary>
        public MixerLine GetMixerLine()
        {
            var file = AudioDevicesFolder.CaptureDeviceFile(DeviceNumber);
            if (file == null)
            {
                throw new MmException(MmResult.BadDeviceId, "mixerGetLineInfo");
            }

            return new MixerLine(file);
        }

        public void Dispose()
        {
            StopRecording();
        }
    }
}
