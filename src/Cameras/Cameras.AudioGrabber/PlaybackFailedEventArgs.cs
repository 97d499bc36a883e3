using System;

namespace Cameras.AudioGrabber
{
    /// <summary>
    /// Provides information about audio playback failure.
    /// </summary>
    public class PlaybackFailedEventArgs : EventArgs
    {
        /// <summary>
        /// Set only in the constructor, so every handler of one raise sees the same reason.
        /// </summary>
        public PlaybackFailureReason Reason { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlaybackFailedEventArgs"/> class. 
        /// </summary>
        /// <param name="reason">Specifies a reason of audio playback failure.</param>
        public PlaybackFailedEventArgs(PlaybackFailureReason reason)
        {
            Reason = reason;
        }
    }
}
