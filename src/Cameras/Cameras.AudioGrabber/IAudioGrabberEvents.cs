/*
 * Declares the events that a grabber raises for capture, for each grabbed sample, and for
 * playback. StatefulAudioGrabber raises them again with itself as sender, after giving the
 * capture-related ones to its current state.
 */
using System;

namespace Cameras.AudioGrabber
{
    public interface IAudioGrabberEvents
    {
        event EventHandler AudioCapturingStarted;
        event EventHandler<AudioSampleGrabbedEventArgs> NewAudioSampleGrabbed;
        event EventHandler AudioCapturingStopped;
        event EventHandler<AudioCapturingFailedEventArgs> AudioCapturingFailed;
        event EventHandler EnablePlaybackFailed;
        event EventHandler<PlaybackFailedEventArgs> PlaybackFailed; // Playback failed in recording stream.
        event EventHandler PlaybackStarted;
        event EventHandler PlaybackStopped;
    }
}
