/*
 * Adds a readable state to IAudioGrabber, an event raised when that state changes, and disposal.
 */
using System;

namespace Cameras.AudioGrabber
{
    public interface IStatefulAudioGrabber : IAudioGrabber, IDisposable
    {
        AudioGrabberState State { get; }

        #region Events

        event EventHandler<StateChangedEventArgs> StateChanged;

        #endregion Events
    }
}
