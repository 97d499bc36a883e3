/*
 * Lists the reasons playback can fail. None is the first value, so it is the default.
 */
namespace Cameras.AudioGrabber
{
    public enum PlaybackFailureReason
    {
        None,
        DeviceDisabledOrUnplugged,
        AudioServiceNotRunning,
        RecordingDeviceDisabled
    }
}
