/*
 * State entered from Idle, Starting or Stopping during disposal. A stopped or failed report from
 * the grabber moves to Idle and calls the grabber's Dispose. Every other call throws from the
 * base.
 */
namespace Cameras.AudioGrabber.States
{
    internal class Disposing : State
    {
        public Disposing(IAudioGrabber audioGrabber)
        {
            _audioGrabber = audioGrabber;
        }

        public override AudioGrabberState ID
        {
            get { return AudioGrabberState.Disposing; }
        }

        public override void OnCaptureStopped()
        {
            RaiseStateChangeRequestedEvent(new StateChangeRequestedEventArgs(new Idle(_audioGrabber)));
            _audioGrabber.Dispose();
        }

        public override void OnCaptureFailed()
        {
            RaiseStateChangeRequestedEvent(new StateChangeRequestedEventArgs(new Idle(_audioGrabber)));
            _audioGrabber.Dispose();
        }
    }
}
