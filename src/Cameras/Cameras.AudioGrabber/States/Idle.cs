/*
 * Resting state, and the one StatefulAudioGrabber starts in. StartCapture requests Starting first
 * and only then asks the grabber to start, so a started event raised during that call is handled
 * by Starting instead of throwing here. Dispose moves to Disposing and disposes the grabber, while
 * playback and volume calls pass through.
 */
namespace Cameras.AudioGrabber.States
{
    internal class Idle : State
    {
        public Idle(IAudioGrabber audioGrabber)
        {
            _audioGrabber = audioGrabber;
        }

        public override AudioGrabberState ID
        {
            get { return AudioGrabberState.Idle; }
        }

        public override void StartCapture()
        {
            RaiseStateChangeRequestedEvent(new StateChangeRequestedEventArgs(new Starting(_audioGrabber)));
            _audioGrabber.StartCapture();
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
