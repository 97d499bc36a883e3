/*
 * Drives a stateful grabber through capture start, stop and failure, using microphones written
 * into a temporary AUDIO_DEVICES folder. Recorder checks the order of raised states and events and
 * the bytes grabbed. Each Recorder's Seen list keeps growing, so later expectations skip the
 * entries already matched.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Cameras.AudioGrabber.Tests
{
    public class CaptureTests
    {
        [Fact]
        public void CaptureGrabsTheDeviceSoundFromStartToStop()
        {
            using (var devices = new DevicesFolder())
            using (var grabber = Factory.Instance.CreateStatefulAudioGrabber(devices.AddMicrophone("microphone"), "microphone"))
            {
                // Subscribing before StartCapture is needed so that the Starting state is not
                // missed.
                var recorder = new Recorder(grabber);

                grabber.StartCapture();
                Assert.Equal(new[] { "Starting", "Capturing", "CapturingStarted" }, recorder.WaitFor("CapturingStarted"));
                Assert.Equal(new WaveFormat { BitsPerSample = 16, Channels = 2, SampleRate = 44100 }, grabber.WaveFormat);
                for (var i = 0; i < 3; i++)
                    recorder.WaitFor("Sample");

                grabber.StopCapture();
                // Skip(3) drops the Starting, Capturing and CapturingStarted entries still held in
                // Seen.
                Assert.Equal(new[] { "Stopping", "Idle", "CapturingStopped" }, recorder.WaitFor("CapturingStopped").Skip(3));
                Assert.Equal(AudioGrabberState.Idle, grabber.State);
                var sound = DevicesFolder.Sound(44100);
                // Each 100 ms buffer of 44.1 kHz 16-bit stereo is 44100 × 2 × 2 / 10 = 17640
                // bytes. Three buffers are 52920 bytes, more than the 44100-byte quarter-second
                // file, so the expected sound is the file repeated.
                Assert.Equal(sound.Concat(sound).Take(3 * 17640), recorder.Samples.Take(3 * 17640));
            }
        }

        [Fact]
        public void StartFailsBackToIdleOnAWrongDeviceAnEmptyNameOrAStoppedAudioService()
        {
            using (var devices = new DevicesFolder())
            {
                var devicePath = devices.AddMicrophone("microphone");
                // No unplugged.wav is written, so no capture device has that path.
                AssertStartFails(Path.Combine(devices.Path, "unplugged.wav"), "unplugged", AudioCaptureFailureReason.DeviceDisabled);
                AssertStartFails(devicePath, "", AudioCaptureFailureReason.DeviceDisabled);
                // Without the folder, the Windows Audio service counts as stopped.
                Directory.Delete(devices.Path, true);
                AssertStartFails(devicePath, "microphone", AudioCaptureFailureReason.AudioServiceNotRunning);
                // Recreated so that DevicesFolder.Dispose can delete it again.
                Directory.CreateDirectory(devices.Path);
            }
        }

        private static void AssertStartFails(string devicePath, string deviceName, AudioCaptureFailureReason reason)
        {
            using (var grabber = Factory.Instance.CreateStatefulAudioGrabber(devicePath, deviceName))
            {
                var recorder = new Recorder(grabber);

                grabber.StartCapture();
                Assert.Equal(new[] { "Starting", "Idle", "CapturingFailed " + reason }, recorder.WaitFor("CapturingFailed " + reason));
                Assert.Equal(AudioGrabberState.Idle, grabber.State);
            }
        }

        [Fact]
        public void UnpluggingTheDeviceWhileCapturingFailsBackToIdle()
        {
            using (var devices = new DevicesFolder())
            using (var grabber = Factory.Instance.CreateStatefulAudioGrabber(devices.AddMicrophone("microphone"), "microphone"))
            {
                var recorder = new Recorder(grabber);
                grabber.StartCapture();
                recorder.WaitFor("CapturingStarted");

                // Removing the device's file unplugs it mid-capture; the grabber is expected to go
                // straight to Idle with no Stopping state.
                File.Delete(Path.Combine(devices.Path, "microphone.wav"));
                Assert.Equal(new[] { "Idle", "CapturingFailed DeviceDisabled" }, recorder.WaitFor("CapturingFailed DeviceDisabled").Skip(3));
                Assert.Equal(AudioGrabberState.Idle, grabber.State);
            }
        }
    }
}
