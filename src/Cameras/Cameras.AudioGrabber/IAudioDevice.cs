using NAudio.Wave;

namespace Cameras.AudioGrabber
{
    /// <summary>
    /// A device's identity, plus the two methods the grabber uses to open capture and playback on
    /// it.
    /// </summary>
    public interface IAudioDevice
    {
        /// <summary>
        /// Human readable name of the device.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Path of device on the system (returned by DevicesEnumerator).
        /// </summary>
        string DevicePath { get; }

        /// <summary>
        /// To be used by Cameras.AudioGrabber library. Do not use.
        /// </summary>
        WaveInEvent CreateAudioCaptureDevice();

        /// <summary>
        /// To be used by Cameras.AudioGrabber library. Do not use.
        /// </summary>
        IWavePlayer CreatePlaybackDevice();
    }
}
