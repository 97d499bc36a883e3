namespace Cameras.AudioGrabber
{
    public interface IAudioGrabberFactory
    {
        /// <summary>
        /// deviceId and the display name come from DevicesEnumerator.SystemAudioDevices.
        /// </summary>
        IAudioDevice CreateAudioDevice(string deviceId, string deviceDisaplyName);
        IAudioGrabber CreateAudioGrabber(IAudioDevice audioDevice);
        /// <summary>
        /// Wraps an existing grabber; the string overload below builds the device and grabber
        /// itself.
        /// </summary>
        IStatefulAudioGrabber CreateStatefulAudioGrabber(IAudioGrabber audioGrabber);

        /// <summary>
        /// Creates an instance of an implementation of IStatefulAudioGrabber.
        /// </summary>
        /// <remarks>
        /// Use this method to create an instance of an object that implements 
        /// IStatefulAudioGrabber interface. You only have to provide deviceId 
        /// and deviceName which are obtained using DevicesEnumerator.SystemAudioDevices property.
        /// The factory method supplies other required objects to implementing
        /// classes.
        /// </remarks>
        /// <param name="deviceId">
        /// Id of audio device. This is used to uniquely identify the device.
        /// </param>
        /// <param name="deviceName">
        /// A human readable representation of the device.
        /// </param>
        /// <returns>
        /// An instance of IStatefulAudioGrabber.
        /// </returns>
        IStatefulAudioGrabber CreateStatefulAudioGrabber(string deviceId, string deviceName);
    }
}
