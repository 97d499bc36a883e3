/*
 * Event data that carries the reason an audio capture attempt failed, readable by subscribers but
 * not settable.
 */
using System;

namespace Cameras.AudioGrabber
{
    public sealed class AudioCapturingFailedEventArgs : EventArgs
    {
        public AudioCaptureFailureReason Reason { get; private set; }

        public AudioCapturingFailedEventArgs(AudioCaptureFailureReason reason)
        {
            Reason = reason;
        }
    }
}
