/*
 * Captures audio from an IAudioDevice on a background thread, publishes each recorded buffer
 * through events, and can echo the captured audio to a playback device. StartCapture launches a
 * worker that opens the capture device and then sleeps on _waitSignal. It wakes whenever
 * StopCapture, EnablePlayback, Dispose or a device failure handler sets that signal, and then
 * creates or tears down the player. The DataAvailable handler raises NewAudioSampleGrabbed and
 * feeds a BufferedWaveProvider that the player reads from. When the loop ends, the worker stops
 * recording and waits for the RecordingStopped handler to set _stoppedSignal before disposing the
 * device.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using DsServiceController;
using NAudio;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Mixer;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Cameras.AudioGrabber
{
    /// <summary>
    /// IAudioGrabber built on NAudio's WaveInEvent. The caller's thread, the worker thread and
    /// NAudio callbacks share state through plain bool fields and two AutoResetEvents.
    /// </summary>
    internal class AudioGrabberUsingNAudio2 : IAudioGrabber
    {
        /// <summary>
        /// Wakes the worker loop. Because it is an AutoResetEvent, each Set releases one WaitOne,
        /// and a Set made before the worker starts waiting is kept until it waits.
        /// </summary>
        private readonly AutoResetEvent _waitSignal = new AutoResetEvent(false);
        /// <summary>
        /// Set by the RecordingStopped handler and by Dispose. The worker waits on it after
        /// StopRecording, so the capture device is disposed only once the stop has been reported or
        /// Dispose has released it.
        /// </summary>
        private readonly AutoResetEvent _stoppedSignal = new AutoResetEvent(false);
        /// <summary>
        /// True from the first DataAvailable buffer until RecordingStopped. EnablePlayback wakes
        /// the worker only while this is true.
        /// </summary>
        private bool _isCapturing;
        private bool _stopCapturing;
        /// <summary>
        /// The capture callback writes into this buffer and the player reads from it. It is created
        /// together with each player, and cleared and set to null when that player is disposed.
        /// </summary>
        private BufferedWaveProvider _waveProvider;
        private bool _audioPlaybackFailed;
        private bool _capturingFailed;
        /// <summary>
        /// Each event below has its own lock object, used both by its add/remove accessors and by
        /// its matching Raise method.
        /// </summary>
        private readonly object _audioCapturingStartedLock = new object();
        private EventHandler _audioCapturingStarted;
        private readonly object _newAudioSampleGrabbedLock = new object();
        private EventHandler<AudioSampleGrabbedEventArgs> _newAudioSampleGrabbed;
        private readonly object _audioCapturingStoppedLock = new object();
        private EventHandler _audioCapturingStopped;
        private readonly object _audioCapturingFailedLock = new object();
        private EventHandler<AudioCapturingFailedEventArgs> _audioCapturingFailed;
        private readonly object _enablePlaybackFailedLock = new object();
        private EventHandler _enablePlaybackFailed;
        private readonly object _playbackFailedLock = new object();
        private EventHandler<PlaybackFailedEventArgs> _playbackFailed;
        private readonly object _playbackStoppedLock = new object();
        private EventHandler _playbackStopped;
        private readonly object _playbackStartedLock = new object();
        private EventHandler _playbackStarted;

        #region constructor

        /// <summary>
        /// Stores the device used to create both capture and playback devices. The starting
        /// VolumeLevel of 75 matches the DefaultValue attribute and is not applied to the device
        /// here.
        /// </summary>
        public AudioGrabberUsingNAudio2(IAudioDevice audioDevice)
        {
            AudioDevice = audioDevice;
            VolumeLevel = 75;
        }

        /// <summary>
        /// Read each time a capture or playback device is created, so a new value takes effect on
        /// the next StartCapture, playback enable or volume change.
        /// </summary>
        public IAudioDevice AudioDevice { get; set; }

        #endregion constructor

        /// <summary>
        /// The requested playback state. EnablePlayback sets it, and the capture failure handler
        /// and the playback stopped handler force it to false.
        /// </summary>
        public bool PlaybackEnabled { get; private set; }

        /// <summary>
        /// The format of the captured stream. It is filled in from the capture device on the first
        /// buffer, and reset to its default on StartCapture and when the worker ends.
        /// </summary>
        public WaveFormat WaveFormat { get; private set; }

        [DefaultValue(75)]
        public int VolumeLevel { get; private set; }

        /// <summary>
        /// Returns right away. Success, samples and failures are reported only through events
        /// raised from the worker thread and from NAudio callbacks.
        /// </summary>
        public void StartCapture()
        {
            ResetFlags();

            // WaveFormat object will be set to null only when StartCapture called, 
            // continuously calling StartCapture will not set WaveFormat object to null
            WaveFormat = default(AudioGrabber.WaveFormat);

            // A background thread does not keep the process alive if capture is never stopped.
            var audioGrabberWorkerThread = new Thread(AudioCaptureWorkerThread)
                                                  {
                                                      IsBackground = true,
                                                      Priority = ThreadPriority.Lowest,
                                                      Name = "Audio Capture using NAudio"
                                                  };

            audioGrabberWorkerThread.Start();
        }

        /// <summary>
        /// Clears state from a previous run so that a stopped or failed grabber can be started
        /// again.
        /// </summary>
        private void ResetFlags()
        {
            _capturingFailed = false;
            _stopCapturing = false;
            _isCapturing = false;
            _audioPlaybackFailed = false;
        }

        private void AudioCaptureWorkerThread()
        {
            // Checked first so that a stopped audio service is reported with its own reason
            // instead of as a device error.
            if (IsAudioServiceStopped())
            {
                RaiseAudioCapturingFailedEvent(new AudioCapturingFailedEventArgs(AudioCaptureFailureReason.AudioServiceNotRunning));
                return;
            }

            WaveInEvent audioCaptureDevice;
            // On failure, CreateCaptureDeviceAndStartCapture has already raised
            // AudioCapturingFailed and released the device.
            if (!CreateCaptureDeviceAndStartCapture(out audioCaptureDevice))
            {
                return;
            }

            // Only this thread touches this local; the player is created and disposed inside the
            // loop.
            IWavePlayer playbackDevice = null;

            if (PlaybackEnabled)
            {
                //AudioCapturingStarted  event must be called before trying to enable playback
                _waitSignal.Set();
            }

            // Each pass handles one wake-up: a player that is wanted but missing is created, and a
            // player that is no longer wanted is disposed. For example, EnablePlayback(false) sets
            // the signal, the first branch is skipped, and the else-if below disposes the player.
            while (!_stopCapturing && !_capturingFailed)
            {
                _waitSignal.WaitOne();

                // A stop request and a capture failure both make this false, because the failure
                // handler clears PlaybackEnabled. So the else branch releases the player on the
                // same pass that ends the loop.
                if (!_stopCapturing && PlaybackEnabled)
                {
                    if (playbackDevice == null)
                    {
                        playbackDevice = PlayAudioUsingDefaultPlaybackDevice(audioCaptureDevice);

                        if (playbackDevice == null)
                        {
                            RaiseEnablePlaybackFailedEvent(EventArgs.Empty);
                        }
                        else
                        {
                            RaiseEnablePlaybackStartedEvent(EventArgs.Empty);
                        }
                    }
                    else if (_audioPlaybackFailed || _capturingFailed)
                    {
                        // Reached when a failure flag is set while playback is still requested.
                        // The player is released, and a later wake-up with PlaybackEnabled still
                        // true creates a new one.
                        DisposeWaveOutDevice(ref playbackDevice);
                    }
                }
                else if (playbackDevice != null)
                {
                    DisposeWaveOutDevice(ref playbackDevice);
                }
            }

            // _capturingFailed and _stopCapturing both can be true at the same time
            // we must remove the event and stop capturing

            audioCaptureDevice.DataAvailable -= audioCaptureDevice_DataAvailable;
            // An MmException from StopRecording is ignored, so the remaining cleanup still runs.
            try
            {
                audioCaptureDevice.StopRecording();
            }
            catch (MmException)
            {

            }

            // Blocks until RecordingStopped or Dispose sets the signal. After a capture failure
            // the handler has already set it, so this returns at once.
            _stoppedSignal.WaitOne();

            WaveFormat = default(AudioGrabber.WaveFormat);

            // after the StopRecording called the event will be triggered at some point, but no guarantee when exactly. 
            // If we do not remove it and we disables the device the application will promptly crash.
            audioCaptureDevice.RecordingStopped -= audioCaptureDevice_RecordingStopped;
            audioCaptureDevice.Dispose();
        }

        /// <summary>
        /// Creates the capture device through IAudioDevice and hooks both handlers before
        /// StartRecording, so no buffer or stop notification is missed. If the device is null or
        /// fails to start, it raises AudioCapturingFailed with DeviceDisabled and returns false.
        /// </summary>
        private bool CreateCaptureDeviceAndStartCapture(out WaveInEvent audioCaptureDevice)
        {
            audioCaptureDevice = AudioDevice.CreateAudioCaptureDevice();

            if (audioCaptureDevice == null)
            {
                RaiseAudioCapturingFailedEvent(new AudioCapturingFailedEventArgs(AudioCaptureFailureReason.DeviceDisabled));
                return false;
            }

            audioCaptureDevice.DataAvailable += audioCaptureDevice_DataAvailable;
            audioCaptureDevice.RecordingStopped += audioCaptureDevice_RecordingStopped;

            try
            {
                audioCaptureDevice.StartRecording();
            }
            catch (MmException)
            {
                // Removes the subscriptions before disposing, so the discarded device raises
                // nothing into this instance.
                audioCaptureDevice.DataAvailable -= audioCaptureDevice_DataAvailable;
                audioCaptureDevice.RecordingStopped -= audioCaptureDevice_RecordingStopped;
                audioCaptureDevice.Dispose();

                RaiseAudioCapturingFailedEvent(new AudioCapturingFailedEventArgs(AudioCaptureFailureReason.DeviceDisabled));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a playing IWavePlayer fed by a new _waveProvider in the capture format. It
        /// returns null if no playback device is available or if Init or Play throws MmException;
        /// the caller then raises the matching event.
        /// </summary>
        private IWavePlayer PlayAudioUsingDefaultPlaybackDevice(IWaveIn audioCaptureDevice)
        {
            var playbackDevice = AudioDevice.CreatePlaybackDevice();

            // due to possibility of change of default playback device it must be checked at the start of capturing thread
            if (playbackDevice == null)
            {
                return null;
            }

            try
            {
                // DiscardOnBufferOverflow drops incoming samples when the player falls behind,
                // instead of making AddSamples fail on a full buffer.
                _waveProvider = new BufferedWaveProvider(audioCaptureDevice.WaveFormat)
                    {
                        DiscardOnBufferOverflow = true
                    };
                playbackDevice.Init(_waveProvider);
                playbackDevice.PlaybackStopped += playbackDevice_PlaybackStopped;
                playbackDevice.Play();

                return playbackDevice;
            }
            catch (MmException)
            {
                playbackDevice.PlaybackStopped -= playbackDevice_PlaybackStopped;
                playbackDevice.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Also raises PlaybackStopped, so each deliberate teardown of a player is reported. The
        /// player is taken by ref so that the caller's variable ends up null.
        /// </summary>
        private void DisposeWaveOutDevice(ref IWavePlayer wavePlayer)
        {
            // remove event before StoppedEventHandler called
            wavePlayer.PlaybackStopped -= playbackDevice_PlaybackStopped;
            RaiseEnablePlaybackStoppedEvent(EventArgs.Empty);

            wavePlayer.Stop();
            wavePlayer.Dispose();
            wavePlayer = null;

            if (_waveProvider == null)
                return;

            _waveProvider.ClearBuffer();
            _waveProvider = null;
        }

        /// <summary>
        /// NAudio calls this when recording ends. A stop requested through StopCapture or Dispose
        /// with no exception counts as a normal stop. Anything else is a failure: playback is
        /// turned off and the worker is woken so it leaves its loop and releases the player.
        /// </summary>
        private void audioCaptureDevice_RecordingStopped(object sender, StoppedEventArgs stoppedEventArgs)
        {
            _isCapturing = false;

            if (_stopCapturing && stoppedEventArgs.Exception == null)
            {
                RaiseAudioCapturingStoppedEvent(EventArgs.Empty);
            }
            else
            {
                PlaybackEnabled = false;
                _capturingFailed = true;
                _waitSignal.Set();
                RaiseAudioCapturingFailedEvent(new AudioCapturingFailedEventArgs(GetAppropriateFailureReason()));
            }

            // Set in both cases so that the worker's final WaitOne can proceed.
            _stoppedSignal.Set();
        }

        /// <summary>
        /// Runs for every captured buffer. The first buffer marks capture as started and records
        /// the format.
        /// </summary>
        private void audioCaptureDevice_DataAvailable(object sender, WaveInEventArgs e)
        {
            if (!_isCapturing)
            {
                _isCapturing = true;
                var waveIn = sender as IWaveIn;

                if (waveIn != null)
                {
                    WaveFormat = new WaveFormat
                    {
                        BitsPerSample = waveIn.WaveFormat.BitsPerSample,
                        Channels = waveIn.WaveFormat.Channels,
                        SampleRate = waveIn.WaveFormat.SampleRate
                    };
                }

                RaiseAudioCapturingStartedEvent(EventArgs.Empty);
            }

            // Only the first e.BytesRecorded bytes of e.Buffer hold data, so that count is passed
            // along with the array.
            RaiseAudioSampleGrabbedEvent(new AudioSampleGrabbedEventArgs(e.Buffer, e.BytesRecorded));

            // _waveProvider stays null until the worker has created a player, so buffers that
            // arrive before then are not played.
            if (PlaybackEnabled && _waveProvider != null)
            {
                _waveProvider.AddSamples(e.Buffer, 0, e.BytesRecorded);
            }
        }

        /// <summary>
        /// Only signals the worker, which performs the actual stop. AudioCapturingStopped is raised
        /// later, from RecordingStopped.
        /// </summary>
        public void StopCapture()
        {
            _stopCapturing = true;
            _waitSignal.Set();
        }

        /// <summary>
        /// Picks the reason for a capture failure. A stopped audio service comes first, then zero
        /// output devices as counted by WaveOut.DeviceCount, and otherwise None.
        /// </summary>
        private AudioCaptureFailureReason GetAppropriateFailureReason()
        {
            if (IsAudioServiceStopped())
            {
                return AudioCaptureFailureReason.AudioServiceNotRunning;
            }

            if (WaveOut.DeviceCount == 0)
            {
                return AudioCaptureFailureReason.DeviceDisabled;
            }

            return AudioCaptureFailureReason.None;
        }

        /// <summary>
        /// Creates a new ServiceController on each call and asks whether the AudioSrv service is
        /// stopped.
        /// </summary>
        private bool IsAudioServiceStopped()
        {
            var audioServiceController = new ServiceController();

            return audioServiceController.IsStopped(ServiceType.AudioSrv);
        }

        /// <summary>
        /// Wakes the worker only when _isCapturing is true. The worker also reads PlaybackEnabled
        /// once, right after recording starts.
        /// </summary>
        public void EnablePlayback(bool enable)
        {
            PlaybackEnabled = enable;

            if (_isCapturing)
            {
                _waitSignal.Set();
            }
        }

        /// <summary>
        /// NAudio calls this when the player stops. With no exception it only reports
        /// PlaybackStopped. With an exception it marks playback as failed and wakes the worker,
        /// which then disposes the player. It then reports either that the audio service is down or
        /// that the device was disabled or unplugged.
        /// </summary>
        private void playbackDevice_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            PlaybackEnabled = false;

            if (e.Exception == null)
            {
                //must detach event from handler when stopping due to change of selecting playback device after handler called
                RaiseEnablePlaybackStoppedEvent(EventArgs.Empty);
            }
            else
            {
                _audioPlaybackFailed = true;
                _waitSignal.Set();

                var reason = IsAudioServiceStopped() ? PlaybackFailureReason.AudioServiceNotRunning : PlaybackFailureReason.DeviceDisabledOrUnplugged;
                RaiseAudioPlaybackFailedEvent(new PlaybackFailedEventArgs(reason));
            }
        }

        /// <summary>
        /// For example, 101 throws ArgumentOutOfRangeException, while 50 sets the capture mixer
        /// control and VolumeLevel to 50.
        /// </summary>
        public void ChangeVolumeLevel(int volumeLevel)
        {
            // valid values are between 0 and 100
            if (volumeLevel < 0 || volumeLevel > 100)
            {
                throw new ArgumentOutOfRangeException();
            }

            SetVolumeLevelForAudioCapturing(volumeLevel);
        }

        /// <summary>
        /// Opens a temporary capture device only to reach its mixer line, sets the first unsigned
        /// mixer control, then disposes the device. VolumeLevel changes only if such a control
        /// exists, and an MmException leaves it unchanged.
        /// </summary>
        private void SetVolumeLevelForAudioCapturing(int volumeLevel)
        {
            try
            {
                using (var temporaryAudioCaptureDevice = AudioDevice.CreateAudioCaptureDevice())
                {
                    if (temporaryAudioCaptureDevice != null)
                    {
                        var mixerLine = temporaryAudioCaptureDevice.GetMixerLine();

                        if (mixerLine != null)
                        {
                            var volumeControl = mixerLine.Controls.OfType<UnsignedMixerControl>().FirstOrDefault();
                            if (volumeControl != null)
                            {
                                volumeControl.Percent = VolumeLevel = volumeLevel;
                            }
                        }
                    }
                }
            }
            catch (MmException)
            {
                // device disabled or not connected?
            }
        }

        #region IDisposable Member

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~AudioGrabberUsingNAudio2()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the disposing path does any work. It requests a stop and sets both signals, so the
        /// worker leaves its loop and is not left waiting for RecordingStopped. On the finalizer
        /// path nothing happens and IsDisposed stays false.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (IsDisposed)
                return;

            if (disposing)
            {
                _stopCapturing = true;
                _waitSignal.Set();
                _stoppedSignal.Set();

                IsDisposed = true;
            }
        }

        #endregion IDisposable Member

        #region event

        /// <summary>
        /// Each Raise method runs the handlers while holding that event's lock, on whichever thread
        /// triggered it. Add or remove calls from other threads therefore wait until the handlers
        /// return.
        /// </summary>
        private void RaiseAudioPlaybackFailedEvent(PlaybackFailedEventArgs e)
        {
            lock (_playbackFailedLock)
            {
                if (_playbackFailed != null)
                    _playbackFailed(this, e);
            }
        }

        private void RaiseAudioCapturingStartedEvent(EventArgs e)
        {
            lock (_audioCapturingStartedLock)
            {
                if (_audioCapturingStarted != null)
                    _audioCapturingStarted(this, e);
            }
        }

        /// <summary>
        /// Raised from the capture callback for each buffer, so a slow handler delays feeding that
        /// buffer to the playback provider.
        /// </summary>
        private void RaiseAudioSampleGrabbedEvent(AudioSampleGrabbedEventArgs e)
        {
            lock (_newAudioSampleGrabbedLock)
            {

                if (_newAudioSampleGrabbed != null)
                    _newAudioSampleGrabbed(this, e);
            }
        }

        private void RaiseAudioCapturingStoppedEvent(EventArgs e)
        {
            lock (_audioCapturingStoppedLock)
            {
                if (_audioCapturingStopped != null)
                    _audioCapturingStopped(this, e);
            }
        }

        private void RaiseAudioCapturingFailedEvent(AudioCapturingFailedEventArgs e)
        {
            lock (_audioCapturingFailedLock)
            {
                if (_audioCapturingFailed != null)
                    _audioCapturingFailed(this, e);
            }
        }

        private void RaiseEnablePlaybackFailedEvent(EventArgs e)
        {
            lock (_enablePlaybackFailedLock)
            {
                if (_enablePlaybackFailed != null)
                    _enablePlaybackFailed(this, e);
            }
        }

        private void RaiseEnablePlaybackStartedEvent(EventArgs e)
        {
            lock (_playbackStartedLock)
            {
                if (_playbackStarted != null)
                    _playbackStarted(this, e);
            }
        }

        private void RaiseEnablePlaybackStoppedEvent(EventArgs e)
        {
            lock (_playbackStoppedLock)
            {
                if (_playbackStopped != null)
                    _playbackStopped(this, e);
            }
        }

        /// <summary>
        /// Raised when audio playback has stopped beacuase of playback device failure or stopped Windows Audio service.
        /// </summary>
        public event EventHandler<PlaybackFailedEventArgs> PlaybackFailed
        {
            // The accessors take the same lock as the matching Raise method, so subscribing never
            // overlaps a raise in progress.
            add
            {
                lock (_playbackFailedLock)
                    _playbackFailed += value;
            }

            remove
            {
                lock (_playbackFailedLock)
                    _playbackFailed -= value;
            }
        }

        /// <summary>
        /// This event is raised each time when capturing start successfully
        /// </summary>
        public event EventHandler AudioCapturingStarted
        {
            add
            {
                lock (_audioCapturingStartedLock)
                    _audioCapturingStarted += value;
            }
            remove
            {
                lock (_audioCapturingStartedLock)
                    _audioCapturingStarted -= value;
            }
        }

        /// <summary>
        /// This event is raised when new sample is available for consuming
        /// </summary>
        /// <remarks>
        /// In case of audio capturing there is no sample in literally sense. It is occasion when audio capturing buffer is full and provides audio information which is ready for consuming.
        /// </remarks>
        public event EventHandler<AudioSampleGrabbedEventArgs> NewAudioSampleGrabbed
        {
            add
            {
                lock (_newAudioSampleGrabbedLock)
                    _newAudioSampleGrabbed += value;
            }
            remove
            {
                lock (_newAudioSampleGrabbedLock)
                    _newAudioSampleGrabbed -= value;
            }
        }

        /// <summary>
        /// This event is raised when audio capturing stopped after calling StopCapture or Dispose
        /// </summary>
        public event EventHandler AudioCapturingStopped
        {
            add
            {
                lock (_audioCapturingStoppedLock)
                    _audioCapturingStopped += value;
            }
            remove
            {
                lock (_audioCapturingStoppedLock)
                    _audioCapturingStopped -= value;
            }
        }

        /// <summary>
        /// This event is raised when audio capturing has stopped beacuase of audio device failure or stopped Windows Audio service
        /// </summary>
        public event EventHandler<AudioCapturingFailedEventArgs> AudioCapturingFailed
        {
            add
            {
                lock (_audioCapturingFailedLock)
                    _audioCapturingFailed += value;
            }
            remove
            {
                lock (_audioCapturingFailedLock)
                    _audioCapturingFailed -= value;
            }
        }

        /// <summary>
        /// This event is raised when enabling playback failed
        /// </summary>
        public event EventHandler EnablePlaybackFailed
        {
            add
            {
                lock (_enablePlaybackFailedLock)
                    _enablePlaybackFailed += value;
            }
            remove
            {
                lock (_enablePlaybackFailedLock)
                    _enablePlaybackFailed -= value;
            }
        }

        /// <summary>
        /// This event is raised when playback stopped or playback of audio was disabled
        /// </summary>
        /// <remarks>
        /// It will not be raised if playback stopped because of device failure.
        /// </remarks>
        public event EventHandler PlaybackStopped
        {
            add
            {
                lock (_playbackStoppedLock)
                    _playbackStopped += value;
            }
            remove
            {
                lock (_playbackStoppedLock)
                    _playbackStopped -= value;
            }
        }

        /// <summary>
        /// This event is raised when playback started after calling EnablePlayback method
        /// </summary>
        public event EventHandler PlaybackStarted
        {
            add
            {
                lock (_playbackStartedLock)
                    _playbackStarted += value;
            }
            remove
            {
                lock (_playbackStartedLock)
                    _playbackStarted -= value;
            }
        }

        #endregion
    }
}
