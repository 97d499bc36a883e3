/*
 * Lists the reasons a capture can fail. None is the first value, so it is the default.
 */
namespace Cameras.AudioGrabber
{
    public enum AudioCaptureFailureReason
    {
        None,
        DeviceDisabled,
        DeviceUnplugged,
        AudioServiceNotRunning
    }
}
