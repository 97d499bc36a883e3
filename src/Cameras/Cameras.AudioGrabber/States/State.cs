/*
 * Base for the grabber's states. Every operation and grabber callback defaults to throwing
 * InvalidOperationException, and each subclass overrides only the ones allowed in that state. A
 * state never replaces itself: it raises StateChangeRequested with the next State, and the owner
 * installs it. Subclasses set _audioGrabber in their constructors and pass it on to each state
 * they create.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Cameras.AudioGrabber.States
{
    public abstract class State : IAudioGrabberMethods
    {
        private const string _exceptionMessage = "{0} is not a valid transition in {1} state.";
        protected IAudioGrabber _audioGrabber;
        private readonly object _stateChangeRequestedLock = new object();
        private EventHandler<StateChangeRequestedEventArgs> _stateChangeRequested;
        public abstract AudioGrabberState ID { get; }

        public event EventHandler<StateChangeRequestedEventArgs> StateChangeRequested
        {
            add
            {
                lock (_stateChangeRequestedLock)
                {
                    _stateChangeRequested += value;
                }
            }
            remove
            {
                lock (_stateChangeRequestedLock)
                {
                    _stateChangeRequested -= value;
                }
            }
        }

        public virtual void StartCapture()
        {
            throw new InvalidOperationException(GetExceptionMessage());
        }

        public virtual void StopCapture()
        {
            throw new InvalidOperationException(GetExceptionMessage());
        }

        public virtual void EnablePlayback(bool enable)
        {
            throw new InvalidOperationException(GetExceptionMessage());
        }

        public virtual void ChangeVolumeLevel(int volumeLevel)
        {
            throw new InvalidOperationException(GetExceptionMessage());
        }

        public virtual void OnCaptureStarted()
        {
            throw new InvalidOperationException(GetExceptionMessage());
        }

        public virtual void OnCaptureStopped()
        {
            throw new InvalidOperationException(GetExceptionMessage());
        }

        public virtual void OnCaptureFailed()
        {
            throw new InvalidOperationException(GetExceptionMessage());
        }

        public virtual void OnEnablePlaybackFailed()
        {
            throw new InvalidOperationException(GetExceptionMessage());
        }

        /// <summary>
        /// This is not IDisposable.Dispose. It throws by default and is overridden only in Idle,
        /// Starting and Stopping.
        /// </summary>
        public virtual void Dispose()
        {
            throw new InvalidOperationException(GetExceptionMessage());
        }

        /// <summary>
        /// The handler runs synchronously while the lock is held, so the owner already holds the
        /// new state when this returns. Subclasses rely on that by calling this before they call
        /// the grabber.
        /// </summary>
        protected virtual void RaiseStateChangeRequestedEvent(StateChangeRequestedEventArgs e)
        {
            lock (_stateChangeRequestedLock)
            {
                if (_stateChangeRequested != null)
                {
                    _stateChangeRequested(this, e);
                }
            }
        }

        /// <summary>
        /// Frame 1 is the method that called this helper, and GetType gives the full concrete class
        /// name. For example, OnCaptureStopped on Capturing yields "OnCaptureStopped is not a valid
        /// transition in Cameras.AudioGrabber.States.Capturing state."
        /// </summary>
        private string GetExceptionMessage()
        {
            return string.Format(CultureInfo.CurrentCulture, _exceptionMessage,
                                 new StackTrace().GetFrame(1).GetMethod().Name, GetType());
        }
    }
}
