/*
 * A read-only view of a grabber's device, playback flag, wave format, volume and disposal. Only
 * AudioDevice has a setter.
 */
namespace Cameras.AudioGrabber
{
    public interface IAudioGrabberProperties
    {
        IAudioDevice AudioDevice { get; set; }
        bool PlaybackEnabled { get; }
        WaveFormat WaveFormat { get; }
        int VolumeLevel { get; }
        bool IsDisposed { get; }
    }
}
