using System;

namespace Cameras.AudioGrabber
{
    /// <summary>
    /// Provides data for <see cref="IAudioGrabberEvents.NewAudioSampleGrabbed"/> event.
    /// </summary>
    public sealed class AudioSampleGrabbedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets a buffer which contains audio time-domain data
        /// </summary>
        public byte[] Buffer { get; private set; }

        /// <summary>
        /// Gets a buffer length.
        /// </summary>
        public int BufferLength { get; private set; }

        public AudioSampleGrabbedEventArgs(byte[] buffer, int bufferLength)
        {
            // Stores the caller's array itself, not a copy, and never checks it against
            // bufferLength; later writes to that array appear through Buffer.
            Buffer = buffer;
            BufferLength = bufferLength;
        }
    }
}
