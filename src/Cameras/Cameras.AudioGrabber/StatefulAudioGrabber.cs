/*
 * Wraps an IAudioGrabber so that its calls and events follow a state machine held in
 * _currentState. Public methods go to the current State, which either forwards the call to the
 * grabber and requests the next state, or throws InvalidOperationException. The grabber's capture
 * started, stopped and failed events and its failed-playback-enable event first reach the current
 * state's hook, so the state can move on. They are then raised again to this object's subscribers
 * with this object as sender. Sample and playback events are relayed unchanged. A state switches
 * only by raising StateChangeRequested; this class answers by moving its subscription to the new
 * state and raising StateChanged.
 */
using System;
using Cameras.AudioGrabber.States;

namespace Cameras.AudioGrabber
{
    /// <summary>
    /// Starts in Idle, and disposes the wrapped grabber through the state machine when Dispose is
    /// called.
    /// </summary>
    internal class StatefulAudioGrabber : IStatefulAudioGrabber
    {
        #region Member variables

        /// <summary>
        /// There is one lock per public event, guarding that event's add, remove and raise.
        /// Handlers run inside the lock, so separate locks stop a slow handler of one event from
        /// blocking the others.
        /// </summary>
        private readonly object _audioCaptureStartedLock = new object();
        private readonly object _audioCaptureStoppedLock = new object();
        private readonly object _audioCaptureFailedLock = new object();
        private readonly object _enablePlaybackFailedLock = new object();
        private readonly object _newAudioSampleGrabbedLock = new object();
        private readonly object _playbackFailedLock = new object();
        private readonly object _stateChangedRequestedLock = new object();
        private readonly object _playbackStoppedLock = new object();
        private readonly object _playbackStartedLock = new object();

        /// <summary>
        /// The wrapped grabber, shared with every State built from it. Dispose sets it to null, and
        /// PlaybackEnabled is the only member that checks for that.
        /// </summary>
        private IAudioGrabber _audioGrabber;
        /// <summary>
        /// Starts as Idle and is replaced only in _currentState_StateChangeRequested, which also
        /// keeps this object subscribed to exactly the current state.
        /// </summary>
        private State _currentState;

        private EventHandler<StateChangedEventArgs> _stateChanged;

        #endregion Member variables

        #region Event declarations

        // Declared in desired order of occurence from "capture started" onwards.
        private EventHandler _audioCapturingStarted;
        private EventHandler<AudioSampleGrabbedEventArgs> _newAudioSampleGrabbed;
        private EventHandler _audioCapturingStopped;
        private EventHandler<AudioCapturingFailedEventArgs> _audioCapturingFailed;
        private EventHandler _enablePlaybackFailed;
        private EventHandler<PlaybackFailedEventArgs> _playbackFailed;
        private EventHandler _playbackStopped;
        private EventHandler _playbackStarted;

        #endregion

        #region Constructor

        /// <summary>
        /// audioGrabber must not be null, because AddEventHandlers dereferences it at once. Idle
        /// must be created before AddEventHandlers, since that method subscribes to the state's
        /// StateChangeRequested.
        /// </summary>
        internal StatefulAudioGrabber(IAudioGrabber audioGrabber)
        {
            _audioGrabber = audioGrabber;
            _currentState = new Idle(_audioGrabber);
            AddEventHandlers();
        }

        #endregion Constructor

        #region Event handler registration

        /// <summary>
        ///     Adds event handlers for events raised on _audioGrabber. So, the methods here
        ///     act as intermediaries between raisers and subscribers.
        /// </summary>
        private void AddEventHandlers()
        {
            // Each subscription here has a matching removal in RemoveEventHandlers. Keep the two
            // lists in step, or a disposed wrapper goes on handling grabber events.
            _audioGrabber.AudioCapturingStarted += _audioGrabber_AudioCapturingStarted;
            _audioGrabber.AudioCapturingStopped += _audioGrabber_AudioCapturingStopped;
            _audioGrabber.AudioCapturingFailed += _audioGrabber_AudioCapturingFailed;
            _audioGrabber.NewAudioSampleGrabbed += _audioGrabber_AudioSampleArrived;
            _audioGrabber.EnablePlaybackFailed += _audioGrabber_EnablePlaybackFailed;
            _audioGrabber.PlaybackFailed += _audioGrabber_PlaybackFailed;
            _audioGrabber.PlaybackStarted += _audioGrabber_PlaybackStarted;
            _audioGrabber.PlaybackStopped += _audioGrabber_PlaybackStopped;
            _currentState.StateChangeRequested += _currentState_StateChangeRequested;
        }

        /// <summary>
        ///     Removes event handlers for events raised on _audioGrabber.
        /// </summary>
        private void RemoveEventHandlers()
        {
            _audioGrabber.AudioCapturingStarted -= _audioGrabber_AudioCapturingStarted;
            _audioGrabber.AudioCapturingStopped -= _audioGrabber_AudioCapturingStopped;
            _audioGrabber.AudioCapturingFailed -= _audioGrabber_AudioCapturingFailed;
            _audioGrabber.NewAudioSampleGrabbed -= _audioGrabber_AudioSampleArrived;
            _audioGrabber.EnablePlaybackFailed -= _audioGrabber_EnablePlaybackFailed;
            _audioGrabber.PlaybackFailed -= _audioGrabber_PlaybackFailed;
            _audioGrabber.PlaybackStarted -= _audioGrabber_PlaybackStarted;
            _audioGrabber.PlaybackStopped -= _audioGrabber_PlaybackStopped;
            // Removes the handler from whichever state is current at this moment, which is the
            // only state subscribed.
            _currentState.StateChangeRequested -= _currentState_StateChangeRequested;
        }

        /// <summary>
        /// Playback and sample events bypass the state, so they are relayed in any state.
        /// </summary>
        private void _audioGrabber_PlaybackFailed(object sender, PlaybackFailedEventArgs e)
        {
            RaiseAudioPlaybackFailedEvent(e);
        }

        private void _audioGrabber_PlaybackStopped(object sender, EventArgs e)
        {
            RaisePlaybackStoppedEvent(e);
        }

        private void _audioGrabber_PlaybackStarted(object sender, EventArgs e)
        {
            RaisePlaybackStartedEvent(e);
        }

        /// <summary>
        /// Runs synchronously inside the old state's RaiseStateChangeRequestedEvent, before that
        /// state makes its grabber call. For example, Idle.StartCapture lands here: the object
        /// becomes Starting and StateChanged fires, and only after that does Idle call
        /// _audioGrabber.StartCapture().
        /// </summary>
        private void _currentState_StateChangeRequested(object sender, StateChangeRequestedEventArgs e)
        {
            AudioGrabberState oldState = _currentState.ID;

            // Unsubscribes before replacing the state, so the old state can no longer switch this
            // object.
            _currentState.StateChangeRequested -= _currentState_StateChangeRequested;
            _currentState = e.NewState; // We already know about new State here. This is why we haven't used StateChangedEventArgs here.
            _currentState.StateChangeRequested += _currentState_StateChangeRequested;

            // StateChanged fires only when the ID differs. A new state object with the same ID is
            // installed silently.
            if (!oldState.Equals(_currentState.ID))
            {
                RaiseStateChangedEvent(new StateChangedEventArgs(_currentState));
            }
        }

        private void _audioGrabber_AudioSampleArrived(object sender, AudioSampleGrabbedEventArgs e)
        {
            RaiseAudioSampleGrabbedEvent(e);
        }

        /// <summary>
        /// The state hook runs before subscribers are told. A failure while Starting or Capturing
        /// moves the object to Idle first, so AudioCapturingFailed subscribers already see State ==
        /// Idle. In Idle the base hook throws InvalidOperationException, and the public event is
        /// not raised.
        /// </summary>
        private void _audioGrabber_AudioCapturingFailed(object sender, AudioCapturingFailedEventArgs e)
        {
            _currentState.OnCaptureFailed();
            RaiseCapturingFailedEvent(e);
        }

        /// <summary>
        /// Stopping and Disposing return to Idle here. Idle, Starting and Capturing do not override
        /// the hook, so it throws and AudioCapturingStopped is not raised.
        /// </summary>
        private void _audioGrabber_AudioCapturingStopped(object sender, EventArgs e)
        {
            _currentState.OnCaptureStopped();
            RaiseCapturingStoppedEvent(e);
        }

        /// <summary>
        /// While Starting, this moves the object to Capturing before AudioCapturingStarted
        /// subscribers run. In any other state the base hook throws instead.
        /// </summary>
        private void _audioGrabber_AudioCapturingStarted(object sender, EventArgs e)
        {
            _currentState.OnCaptureStarted();
            RaiseCapturingStartedEvent(e);
        }

        /// <summary>
        /// Starting and Capturing ignore this hook, while Idle, Stopping and Disposing throw from
        /// the base.
        /// </summary>
        private void _audioGrabber_EnablePlaybackFailed(object sender, EventArgs e)
        {
            _currentState.OnEnablePlaybackFailed();
            RaiseEnablePlaybackFailedEvent(e);
        }

        #endregion Event handler registration

        #region Properties

        /// <summary>
        /// AudioDevice, WaveFormat and VolumeLevel read the grabber directly, bypassing the state,
        /// so they need _audioGrabber to be set.
        /// </summary>
        public IAudioDevice AudioDevice
        {
            get { return _audioGrabber.AudioDevice; }
            set { _audioGrabber.AudioDevice = value; }
        }

        public bool PlaybackEnabled
        {
            // Returns false instead of dereferencing once Dispose has set _audioGrabber to null.
            get { return _audioGrabber != null && _audioGrabber.PlaybackEnabled; }
        }

        public WaveFormat WaveFormat
        {
            get { return _audioGrabber.WaveFormat; }
        }

        public int VolumeLevel
        {
            get { return _audioGrabber.VolumeLevel; }
        }

        public bool IsDisposed { get; private set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Starts audio capture from attached device asynchronously.
        /// </summary>
        public void StartCapture()
        {
            // Valid only in Idle; anywhere else the base throws. For example, calling it while
            // Capturing gives "StartCapture is not a valid transition in
            // Cameras.AudioGrabber.States.Capturing state."
            _currentState.StartCapture();
        }

        /// <summary>
        /// Stops capturing audio asynchronously.
        /// </summary>
        public void StopCapture()
        {
            // Valid in Starting and Capturing, which both move to Stopping before asking the
            // grabber to stop. Idle, Stopping and Disposing throw.
            _currentState.StopCapture();
        }

        /// <summary>
        /// When enabled, you'll be able to playback as the device captures.
        /// </summary>
        /// <param name="enable"></param>
        public void EnablePlayback(bool enable)
        {
            // Passed to the grabber in Idle, Starting and Capturing; Stopping and Disposing throw.
            _currentState.EnablePlayback(enable);
        }

        /// <summary>
        /// Sets volume level of captured audio during playback. Capped from 0 (silent) to 100 (max).
        /// </summary>
        /// <param name="volumeLevel"></param>
        public void ChangeVolumeLevel(int volumeLevel)
        {
            // No range check happens here. The value reaches the grabber unchanged in Idle,
            // Starting and Capturing, and Stopping and Disposing throw.
            _currentState.ChangeVolumeLevel(volumeLevel);
        }

        #endregion Methods

        #region State

        public AudioGrabberState State
        {
            // Reports the ID of the current state object rather than a separately stored value.
            get { return _currentState.ID; }
        }

        #endregion State

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose(false) returns at once, so finalization never stops capture or disposes the
        /// grabber.
        /// </summary>
        ~StatefulAudioGrabber()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }
            if (!disposing)
            {
                return;
            }
            // A second Dispose returns at the IsDisposed check, and the null check skips the block
            // if there is no grabber.
            if (_audioGrabber != null)
            {
                // Stopping first means the state that receives Dispose is Stopping, or Idle if the
                // grabber reported stopped during the call. Both handle Dispose, whereas Capturing
                // does not override it and would throw.
                if (_currentState.ID == AudioGrabberState.Capturing)
                {
                    StopCapture();
                }
                // The state requests Disposing before disposing the grabber, so StateChanged
                // subscribers see Disposing here.
                _currentState.Dispose();
                // Handlers are removed only after the grabber's Dispose, so a stopped or failed
                // event raised during that call still reaches the Disposing state.
                RemoveEventHandlers();
                _audioGrabber = null;
                IsDisposed = true;
            }
        }

        #endregion IDisposable Members

        #region Events

        /// <summary>
        /// Each public event has explicit accessors that take its own lock, the same lock its Raise
        /// method holds. This means the subscriber list never changes in the middle of a raise.
        /// </summary>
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

        #endregion Events

        #region Raise events

        /// <summary>
        /// Handlers run while the lock is held. Another thread subscribing to this event waits
        /// until they finish, while a handler on the same thread can still unsubscribe because
        /// Monitor locks are reentrant. The null check inside the lock skips the raise when nobody
        /// is subscribed.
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
        /// Called from _currentState_StateChangeRequested, so these handlers run inside the
        /// requesting state's lock and before that state makes its grabber call.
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

        #endregion Raise events
    }
}
