/*
 * State between a start request and the grabber's started event. That event moves it to Capturing,
 * and a failure sends it back to Idle. A stop request moves to Stopping before the grabber is told
 * to stop, and Dispose moves to Disposing before the grabber is disposed. Playback and volume
 * calls pass through, and a failed playback enable is ignored. A second StartCapture or a stopped
 * event throws from the base.
 */
namespace Cameras.AudioGrabber.States
{
    internal class Starting : State
    {
        public Starting(IAudioGrabber audioGrabber)
        {
            _audioGrabber = audioGrabber;
        }

        public override AudioGrabberState ID
        {
            get { return AudioGrabberState.Starting; }
        }

        public override void StopCapture()
        {
            RaiseStateChangeRequestedEvent(new StateChangeRequestedEventArgs(new Stopping(_audioGrabber)));
            _audioGrabber.StopCapture();
        }

        public override void OnCaptureStarted()
        {
            RaiseStateChangeRequestedEvent(new StateChangeRequestedEventArgs(new Capturing(_audioGrabber)));
        }

        public override void OnCaptureFailed()
        {
            RaiseStateChangeRequestedEvent(new StateChangeRequestedEventArgs(new Idle(_audioGrabber)));
        }

        public override void OnEnablePlaybackFailed()
        {
        }

        public override void EnablePlayback(bool enable)
        {
            _audioGrabber.EnablePlayback(enable);
        }

        public override void ChangeVolumeLevel(int volumeLevel)
        {
            _audioGrabber.ChangeVolumeLevel(volumeLevel);
        }

        public override void Dispose()
        {
            RaiseStateChangeRequestedEvent(new StateChangeRequestedEventArgs(new Disposing(_audioGrabber)));
            _audioGrabber.Dispose();
        }
    }
}
