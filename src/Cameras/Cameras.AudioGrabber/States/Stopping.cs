/*
 * State after a stop request, held until the grabber reports stopped or failed; both reports
 * return to Idle. Dispose moves to Disposing and disposes the grabber. Start, playback and volume
 * calls throw from the base.
 */
namespace Cameras.AudioGrabber.States
{
    internal class Stopping : State
    {
        public Stopping(IAudioGrabber audioGrabber)
        {
            _audioGrabber = audioGrabber;
        }

        public override AudioGrabberState ID
        {
            get { return AudioGrabberState.Stopping; }
        }

        public override void OnCaptureStopped()
        {
            RaiseStateChangeRequestedEvent(new StateChangeRequestedEventArgs(new Idle(_audioGrabber)));
        }

        public override void OnCaptureFailed()
        {
            RaiseStateChangeRequestedEvent(new StateChangeRequestedEventArgs(new Idle(_audioGrabber)));
        }

        public override void Dispose()
        {
            RaiseStateChangeRequestedEvent(new StateChangeRequestedEventArgs(new Disposing(_audioGrabber)));
            _audioGrabber.Dispose();
        }
    }
}
