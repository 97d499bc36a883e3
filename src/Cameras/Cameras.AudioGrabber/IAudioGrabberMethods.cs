namespace Cameras.AudioGrabber
{
    /// <summary>
    /// In StatefulAudioGrabber a call not allowed in the current state throws
    /// InvalidOperationException; start and stop only request the change and return.
    /// </summary>
    public interface IAudioGrabberMethods
    {
        /// <summary>
        /// Starts audio capture from attached device asynchronously.
        /// </summary>
        void StartCapture();

        /// <summary>
        /// Stops capturing audio asynchronously.
        /// </summary>
        void StopCapture();

        /// <summary>
        /// When enabled, you'll be able to playback as the device captures.
        /// </summary>
        /// <param name="enable"></param>
        void EnablePlayback(bool enable);

        /// <summary>
        /// Sets volume level of captured audio during playback. Capped from 0 (silent) to 100 (max).
        /// </summary>
        /// <param name="volumeLevel"></param>
        void ChangeVolumeLevel(int volumeLevel);
    }
}
