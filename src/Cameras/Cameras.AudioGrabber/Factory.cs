/*
 * A singleton factory that wires the audio types together. It builds AudioDevice objects from an
 * id and display name, wraps a device in an AudioGrabberUsingNAudio2, and wraps a grabber in a
 * StatefulAudioGrabber. Instance is created on first access through Lazy<T>, which by default also
 * makes that first creation thread-safe.
 */
using System;

namespace Cameras.AudioGrabber
{
    public class Factory : IAudioGrabberFactory
    {
        #region singleton private constructor

        private Factory()
        {

        }

        private static readonly Lazy<Factory> _lazyFactory = new Lazy<Factory>(() => new Factory());

        public static Factory Instance
        {
            get
            {
                return _lazyFactory.Value;
            }
        }

        #endregion singleton private constructor

        public IAudioDevice CreateAudioDevice(string deviceId, string deviceDisaplyName)
        {
            return new AudioDevice(deviceId, deviceDisaplyName);
        }

        /// <summary>
        /// Rejects a null device up front, because the grabber uses it to create every capture and
        /// playback device.
        /// </summary>
        public IAudioGrabber CreateAudioGrabber(IAudioDevice audioDevice)
        {
            if (audioDevice == null)
            {
                throw new ArgumentNullException("audioDevice");
            }

            return new AudioGrabberUsingNAudio2(audioDevice);
        }

        public IStatefulAudioGrabber CreateStatefulAudioGrabber(IAudioGrabber audioGrabber)
        {
            if (audioGrabber == null)
            {
                throw new ArgumentNullException("audioGrabber");
            }

            return new StatefulAudioGrabber(audioGrabber);
        }

        public IStatefulAudioGrabber CreateStatefulAudioGrabber(string deviceId, string deviceName)
        {
            var audioDevice = CreateAudioDevice(deviceId, deviceName);
            var audioGrabber = CreateAudioGrabber(audioDevice);

            if (audioGrabber == null)
            {
                throw new ArgumentNullException("audioGrabber");
            }

            return new StatefulAudioGrabber(audioGrabber);
        }
    }
}
