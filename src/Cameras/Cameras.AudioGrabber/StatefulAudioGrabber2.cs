/*
 * Wraps an IAudioGrabber behind a state machine: each command goes to the current State object,
 * which starts as Idle over the same grabber. Grabber events are re-raised to this object's own
 * subscribers. For capture started, stopped and failed, and for enable-playback failure, the
 * current state is told first. States switch themselves by raising StateChangeRequested, and the
 * handler then installs the new state. StateChanged is raised only when the new state's ID differs
 * from the old one. Each public event has a private delegate and its own lock, held both while
 * subscribing and while raising. Dispose stops an active capture through the state before
 * disposing that state.
 */
using System;
using Cameras.AudioGrabber.States;
using NAudio.Wave;

namespace Cameras.AudioGrabber
{
    public class StatefulAudioGrabber2 : IStatefulAudioGrabber
    {
        /// <summary>
        /// The wrapped grabber that every property reads from and that the states drive; Dispose
        /// sets it to null.
        /// </summary>
        IAudioGrabber _audioGrabberUsingNaudio;
        /// <summary>
        /// The only state whose StateChangeRequested is subscribed at any time; the subscription
        /// moves with each transition.
        /// </summary>
        State _currentState;
        public StatefulAudioGrabber2(IAudioGrabber audioGrabberUsingNaudio)
        {
            _audioGrabberUsingNaudio = audioGrabberUsingNaudio;
            _currentState = new Idle(audioGrabberUsingNaudio);
            // Must run after _currentState is assigned, because it subscribes to that state's
            // StateChangeRequested.
            AddEventHandlersOfAudioGarbber();
        }

        private void AddEventHandlersOfAudioGarbber()
        {
            _audioGrabberUsingNaudio.AudioCapturingStarted += audioGrabberUsingNaudio_AudioCapturingStarted;
            _currentState.StateChangeRequested += currentState_StateChangeRequested;
            _audioGrabberUsingNaudio.AudioCapturingStopped += audioGrabberUsingNaudio_AudioCapturingStopped;
            _audioGrabberUsingNaudio.AudioCapturingFailed += audioGrabberUsingNaudio_AudioCapturingFailed;
            _audioGrabberUsingNaudio.NewAudioSampleGrabbed += audioGrabberUsingNaudio_NewAudioSampleGrabbed;

            _audioGrabberUsingNaudio.PlaybackStarted += audioGrabberUsingNaudio_PlaybackStarted;
            _audioGrabberUsingNaudio.EnablePlaybackFailed += audioGrabberUsingNaudio_EnablePlaybackFailed;
            _audioGrabberUsingNaudio.PlaybackFailed += audioGrabberUsingNaudio_PlaybackFailed;
            _audioGrabberUsingNaudio.PlaybackStopped += audioGrabberUsingNaudio_PlaybackStopped;
        }

        /// <summary>
        /// Playback start, stop and failure are forwarded without consulting the state; only
        /// enable-playback failure reaches the state.
        /// </summary>
        void audioGrabberUsingNaudio_PlaybackStopped(object sender, EventArgs e)
        {
            RaisePlaybackStoppedEvent(e);
        }

        void audioGrabberUsingNaudio_PlaybackFailed(object sender, PlaybackFailedEventArgs e)
        {
            RaiseAudioPlaybackFailedEvent(e);
        }

        void audioGrabberUsingNaudio_EnablePlaybackFailed(object sender, EventArgs e)
        {
            // The state is notified before subscribers, so a transition it requests synchronously
            // is installed, and StateChanged is raised, before EnablePlaybackFailed reaches
            // subscribers.
            _currentState.OnEnablePlaybackFailed();
            RaiseEnablePlaybackFailedEvent(e);
        }

        void audioGrabberUsingNaudio_PlaybackStarted(object sender, EventArgs e)
        {
            RaisePlaybackStartedEvent(e);
        }

        void audioGrabberUsingNaudio_NewAudioSampleGrabbed(object sender, AudioSampleGrabbedEventArgs e)
        {
            // Wraps the same Buffer and BufferLength in a fresh args object rather than forwarding
            // e, so subscribers see this grabber's args type built from the grabber's values.
            RaiseAudioSampleGrabbedEvent(new AudioSampleGrabbedEventArgs(e.Buffer, e.BufferLength));
        }

        void audioGrabberUsingNaudio_AudioCapturingFailed(object sender, AudioCapturingFailedEventArgs e)
        {
            // As with the other capture events, the state reacts first, so a failure-driven
            // transition is in place by the time subscribers hear about the failure.
            _currentState.OnCaptureFailed();
            RaiseCapturingFailedEvent(e);
        }

        void audioGrabberUsingNaudio_AudioCapturingStopped(object sender, EventArgs e)
        {
            _currentState.OnCaptureStopped();
            RaiseCapturingStoppedEvent(e);
        }

        /// <summary>
        /// Unsubscribes from the old state before subscribing to the new one, so a replaced state
        /// can no longer trigger transitions. If a state returns itself, the subscription is
        /// removed and re-added, leaving exactly one.
        /// </summary>
        void currentState_StateChangeRequested(object sender, StateChangeRequestedEventArgs e)
        {
            AudioGrabberState oldState = _currentState.ID;
            _currentState.StateChangeRequested -= currentState_StateChangeRequested;
            _currentState = e.NewState;
            _currentState.StateChangeRequested += currentState_StateChangeRequested;

            // Compares IDs, not objects, so swapping, for example, Idle for a fresh Idle installs
            // the new object but raises no StateChanged.
            if (!oldState.Equals(_currentState.ID))
            {
                RaiseStateChangedEvent(new StateChangedEventArgs(_currentState));
            }
        }

        void audioGrabberUsingNaudio_AudioCapturingStarted(object sender, EventArgs e)
        {
            _currentState.OnCaptureStarted();
            RaiseCapturingStartedEvent(e);
        }

        /// <summary>
        /// Passes straight through to the grabber with no state check, so the device can be changed
        /// in any state.
        /// </summary>
        public IAudioDevice AudioDevice
        {
            get { return _audioGrabberUsingNaudio.AudioDevice; }
            set { _audioGrabberUsingNaudio.AudioDevice = value; }
        }

        public bool PlaybackEnabled
        {
            get { return _audioGrabberUsingNaudio.PlaybackEnabled; }
        }

        /// <summary>
        /// Resolves to this namespace's own WaveFormat struct rather than NAudio's, because members
        /// of the enclosing namespace take precedence over using imports.
        /// </summary>
        public WaveFormat WaveFormat
        {
            get { return _audioGrabberUsingNaudio.WaveFormat; }
        }

        public int VolumeLevel
        {
            get { return _audioGrabberUsingNaudio.VolumeLevel; }
        }

        /// <summary>
        /// Set only on the disposing path, and only while the grabber reference is still non-null.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// What happens depends entirely on the current state object's StartCapture; this method
        /// adds no checks of its own.
        /// </summary>
        public void StartCapture()
        {
            _currentState.StartCapture();
        }

        public void StopCapture()
        {
            _currentState.StopCapture();
        }

        public void EnablePlayback(bool enable)
        {
            _currentState.EnablePlayback(enable);
        }

        public void ChangeVolumeLevel(int volumeLevel)
        {
            _currentState.ChangeVolumeLevel(volumeLevel);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
               
        /// <summary>
        /// Dispose(false) does nothing, because all cleanup sits in the disposing branch.
        /// </summary>
        ~StatefulAudioGrabber2()
        {
            Dispose(false);
        }
        
        private void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless once the first has completed.
            if (IsDisposed) { return; }

            if (disposing)
            {
                if (_audioGrabberUsingNaudio != null)
                {
                    // Stopping goes through the current state and must happen before that state is
                    // disposed below.
                    if (_currentState.ID == AudioGrabberState.Capturing)
                    {
                        StopCapture();
                    }
                    _currentState.Dispose();
                    _audioGrabberUsingNaudio = null;
                    IsDisposed = true;
                }
            }
        }

        /// <summary>
        /// Exposes only the current state's ID, never the state object itself.
        /// </summary>
        public AudioGrabberState State { get { return _currentState.ID; } }

        #region --------- Audio Capture Events ----------

        /// <summary>
        /// Each event follows this pattern: a private delegate plus a dedicated lock that add,
        /// remove and the matching Raise method all take. A subscription change from another thread
        /// waits until an invocation in progress finishes. Since Monitor locks are re-entrant, a
        /// handler can unsubscribe itself on the same thread.
        /// </summary>
        private readonly object _audioCaptureStartedLock = new object();
        private event EventHandler _audioCapturingStarted;
        public event EventHandler AudioCapturingStarted
        {
            add
            {
                lock (_audioCaptureStartedLock)
                {
                    _audioCapturingStarted += value;
                }
            }
            remove
            {
                lock (_audioCaptureStartedLock)
                {
                    _audioCapturingStarted -= value;
                }
            }
        }

        /// <summary>
        /// Sample events are raised once per grabbed buffer while this lock is held, so a slow
        /// handler also delays other threads trying to subscribe or unsubscribe.
        /// </summary>
        private readonly object _newAudioSampleGrabbedLock = new object();
        private event EventHandler<AudioSampleGrabbedEventArgs> _newAudioSampleGrabbed;
        public event EventHandler<AudioSampleGrabbedEventArgs> NewAudioSampleGrabbed
        {
            add
            {
                lock (_newAudioSampleGrabbedLock)
                {
                    _newAudioSampleGrabbed += value;
                }
            }
            remove
            {
                lock (_newAudioSampleGrabbedLock)
                {
                    _newAudioSampleGrabbed -= value;
                }
            }
        }
        
        private readonly object _audioCaptureStoppedLock = new object();
        private event EventHandler _audioCapturingStopped;
        public event EventHandler AudioCapturingStopped
        {
            add
            {
                lock (_audioCaptureStoppedLock)
                {
                    _audioCapturingStopped += value;
                }
            }
            remove
            {
                lock (_audioCaptureStoppedLock)
                {
                    _audioCapturingStopped -= value;
                }
            }
        }

        private readonly object _audioCaptureFailedLock = new object();
        private event EventHandler<AudioCapturingFailedEventArgs> _audioCapturingFailed;
        public event EventHandler<AudioCapturingFailedEventArgs> AudioCapturingFailed
        {
            add
            {
                lock (_audioCaptureFailedLock)
                {
                    _audioCapturingFailed += value;
                }
            }
            remove
            {
                lock (_audioCaptureFailedLock)
                {
                    _audioCapturingFailed -= value;
                }
            }
        }

        #endregion

        #region -------- Audio Playback Events -------

        private readonly object _enablePlaybackFailedLock = new object();
        private event EventHandler _enablePlaybackFailed;
        public event EventHandler EnablePlaybackFailed
        {
            add
            {
                lock (_enablePlaybackFailedLock)
                {
                    _enablePlaybackFailed += value;
                }
            }
            remove
            {
                lock (_enablePlaybackFailedLock)
                {
                    _enablePlaybackFailed -= value;
                }
            }
        }

        private readonly object _playbackFailedLock = new object();
        private event EventHandler<PlaybackFailedEventArgs> _playbackFailed;
        public event EventHandler<PlaybackFailedEventArgs> PlaybackFailed
        {
            add
            {
                lock (_playbackFailedLock)
                {
                    _playbackFailed += value;
                }
            }
            remove
            {
                lock (_playbackFailedLock)
                {
                    _playbackFailed -= value;
                }
            }
        }

        /// <summary>
        /// Despite its name, this lock guards StateChanged, both its subscriptions and its raising
        /// in RaiseStateChangedEvent.
        /// </summary>
        private readonly object _stateChangedRequestedLock = new object();
        private event EventHandler<StateChangedEventArgs> _stateChanged;
        public event EventHandler<StateChangedEventArgs> StateChanged
        {
            add
            {
                lock (_stateChangedRequestedLock)
                {
                    _stateChanged += value;
                }
            }
            remove
            {
                lock (_stateChangedRequestedLock)
                {
                    _stateChanged -= value;
                }
            }
        }

        private readonly object _playbackStoppedLock = new object();
        private event EventHandler _playbackStopped;
        public event EventHandler PlaybackStopped
        {
            add
            {
                lock (_playbackStoppedLock)
                {
                    _playbackStopped += value;
                }
            }
            remove
            {
                lock (_playbackStoppedLock)
                {
                    _playbackStopped -= value;
                }
            }
        }

        private readonly object _playbackStartedLock = new object();
        private event EventHandler _playbackStarted;
        public event EventHandler PlaybackStarted
        {
            add
            {
                lock (_playbackStartedLock)
                {
                    _playbackStarted += value;
                }
            }
            remove
            {
                lock (_playbackStartedLock)
                {
                    _playbackStarted -= value;
                }
            }
        }

        #endregion

        /// <summary>
        /// Each Raise method tests the delegate and invokes it under the same lock, so the null
        /// check and the call see the same subscriber list.
        /// </summary>
        private void RaiseAudioPlaybackFailedEvent(PlaybackFailedEventArgs e)
        {
            lock (_playbackFailedLock)
            {
                if (_playbackFailed != null)
                {
                    _playbackFailed(this, e);
                }
            }
        }

        private void RaiseCapturingStartedEvent(EventArgs eventArgs)
        {
            lock (_audioCaptureStartedLock)
            {
                if (_audioCapturingStarted != null)
                {
                    _audioCapturingStarted(this, eventArgs);
                }
            }
        }

        private void RaiseCapturingStoppedEvent(EventArgs eventArgs)
        {
            lock (_audioCaptureStoppedLock)
            {
                if (_audioCapturingStopped != null)
                {
                    _audioCapturingStopped(this, eventArgs);
                }
            }
        }

        private void RaiseCapturingFailedEvent(AudioCapturingFailedEventArgs eventArgs)
        {
            lock (_audioCaptureFailedLock)
            {
                if (_audioCapturingFailed != null)
                {
                    _audioCapturingFailed(this, eventArgs);
                }
            }
        }

        private void RaiseEnablePlaybackFailedEvent(EventArgs eventArgs)
        {
            lock (_enablePlaybackFailedLock)
            {
                if (_enablePlaybackFailed != null)
                {
                    _enablePlaybackFailed(this, eventArgs);
                }
            }
        }

        private void RaiseAudioSampleGrabbedEvent(AudioSampleGrabbedEventArgs eventArgs)
        {
            lock (_newAudioSampleGrabbedLock)
            {
                if (_newAudioSampleGrabbed != null)
                {
                    _newAudioSampleGrabbed(this, eventArgs);
                }
            }
        }

        /// <summary>
        /// Raised from currentState_StateChangeRequested only after the new state is installed and
        /// subscribed, so handlers reading State see the new ID.
        /// </summary>
        private void RaiseStateChangedEvent(StateChangedEventArgs eventArgs)
        {
            lock (_stateChangedRequestedLock)
            {
                if (_stateChanged != null)
                {
                    _stateChanged(this, eventArgs);
                }
            }
        }

        private void RaisePlaybackStartedEvent(EventArgs e)
        {
            lock (_playbackStartedLock)
            {
                if (_playbackStarted != null)
                {
                    _playbackStarted(this, e);
                }
            }
        }

        /// <summary>
        /// Handlers run while the lock is held, so a handler that waits on another thread that is
        /// subscribing to PlaybackStopped would block.
        /// </summary>
        private void RaisePlaybackStoppedEvent(EventArgs e)
        {
            lock (_playbackStoppedLock)
            {
                if (_playbackStopped != null)
                {
                    _playbackStopped(this, e);
                }
            }
        }
    }
}
