// Stand-in for NAudio.WinMM's wave-in device list (winmm.dll), which this Linux machine lacks:
// each *.wav file in the AUDIO_DEVICES folder is a capture device (see README.md).
using System;
using System.IO;
using Stubs;

namespace NAudio.Wave
{
    public static class WaveIn
    {
        public static int DeviceCount
        {
            get { return AudioDevicesFolder.CaptureDeviceFiles().Length; }
        }

        public static WaveInCapabilities GetCapabilities(int devNumber)
        {
            var file = AudioDevicesFolder.CaptureDeviceFile(devNumber);
            if (file == null)
            {
                throw new MmException(MmResult.BadDeviceId, "waveInGetDevCaps");
            }

            using (var reader = new WaveFileReader(file))
            {
                return new WaveInCapabilities(Path.GetFileNameWithoutExtension(file), reader.WaveFormat);
            }
        }
    }

    public struct WaveInCapabilities
    {
        private static readonly int[] SampleRates = { 11025, 22050, 44100, 48000 };
        private readonly WaveFormat _format;

        internal WaveInCapabilities(string productName, WaveFormat format)
        {
            ProductName = productName;
            _format = format;
        }

        public string ProductName { get; private set; }

        public int Channels
        {
            get { return _format.Channels; }
        }

        /// <summary>
        /// True exactly when the device's file has the flag's rate and channels at 16 bits.
        /// </summary>
        public bool SupportsWaveFormat(SupportedWaveFormat waveFormat)
        {
            var rateIndex = Array.IndexOf(SampleRates, _format.SampleRate);
            if (_format.Encoding != WaveFormatEncoding.Pcm || _format.BitsPerSample != 16 || rateIndex < 0 || _format.Channels < 1 || _format.Channels > 2)
            {
                return false;
            }

            return ((int)waveFormat & (1 << (rateIndex * 2 + _format.Channels - 1))) != 0;
        }
    }

    /// <summary>
    /// 16-bit formats by rate (1: 11.025 kHz, 2: 22.05 kHz, 4: 44.1 kHz, 48: 48 kHz) and channels (M: mono, S: stereo).
    /// </summary>
    [Flags]
    public enum SupportedWaveFormat
    {
        WAVE_FORMAT_1M16 = 1,
        WAVE_FORMAT_1S16 = 2,
        WAVE_FORMAT_2M16 = 4,
        WAVE_FORMAT_2S16 = 8,
        WAVE_FORMAT_4M16 = 16,
        WAVE_FORMAT_4S16 = 32,
        WAVE_FORMAT_48M16 = 64,
        WAVE_FORMAT_48S16 = 128
    }
}
