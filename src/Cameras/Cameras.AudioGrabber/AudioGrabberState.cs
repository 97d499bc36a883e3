/*
 * Identifies the current state. Idle through Disposing are each returned as ID by one state class,
 * and None is the default value.
 */
namespace Cameras.AudioGrabber
{
    public enum AudioGrabberState
    {
        None,
        Idle,
        Starting,
        Capturing,
        Stopping,
        Disposing
    }
}
