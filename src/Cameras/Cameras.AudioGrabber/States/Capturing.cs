/*
 * State for an active capture. StopCapture moves to Stopping before asking the grabber to stop, so
 * the grabber's stopped event finds Stopping ready to return to Idle. Playback and volume calls
 * pass straight through, and a capture failure returns to Idle. A failed playback enable is
 * ignored, and every other call throws from the base.
 */
namespace Cameras.AudioGrabber.States
{
    internal class Capturing : State
    {
        public Capturing(IAudioGrabber audioGrabber)
        {
            _audioGrabber = audioGrabber;
        }

        public override AudioGrabberState ID
        {
            get { return AudioGrabberState.Capturing; }
        }

        public override void StopCapture()
        {
            RaiseStateChangeRequestedEvent(new StateChangeRequestedEventArgs(new Stopping(_audioGrabber)));
            _audioGrabber.StopCapture();
        }

        public override void EnablePlayback(bool enable)
        {
            _audioGrabber.EnablePlayback(enable);
        }

        public override void ChangeVolumeLevel(int volumeLevel)
        {
            _audioGrabber.ChangeVolumeLevel(volumeLevel);
        }

        public override void OnCaptureFailed()
        {
            RaiseStateChangeRequestedEvent(new StateChangeRequestedEventArgs(new Idle(_audioGrabber)));
        }

        public override void OnEnablePlaybackFailed()
        {
        }
    }
}
