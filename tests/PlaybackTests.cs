/*
 * Checks playback of captured sound to the speakers subfolder of the AUDIO_DEVICES folder. The
 * played bytes must match the grabbed ones, a missing playback device fails enabling, and losing
 * it mid-playback fails playback while capture still stops normally.
 */
using System.IO;
using System.Linq;
using System.Text;
using NAudio.Wave;
using Xunit;

namespace Cameras.AudioGrabber.Tests
{
    public class PlaybackTests
    {
        /// <summary>
        /// Enables playback only after CapturingStarted, so callers wait on the playback outcome
        /// themselves.
        /// </summary>
        private static Recorder CaptureAndEnablePlayback(IStatefulAudioGrabber grabber)
        {
            var recorder = new Recorder(grabber);
            grabber.StartCapture();
            recorder.WaitFor("CapturingStarted");
            grabber.EnablePlayback(true);
            return recorder;
        }

        [Fact]
        public void PlaybackPlaysTheCapturedSoundUntilDisabled()
        {
            using (var devices = new DevicesFolder())
            using (var grabber = Factory.Instance.CreateStatefulAudioGrabber(devices.AddMicrophone("microphone"), "microphone"))
            {
                // Reading Speakers creates the speakers subfolder, which is the playback device,
                // before playback is enabled.
                var speakers = devices.Speakers;
                var recorder = CaptureAndEnablePlayback(grabber);
                recorder.WaitFor("PlaybackStarted");
                // Four 100 ms buffers give playback time to write at least one 17640-byte buffer
                // of sound.
                for (var i = 0; i < 4; i++)
                    recorder.WaitFor("Sample");
                grabber.EnablePlayback(false);
                recorder.WaitFor("PlaybackStopped");
                grabber.StopCapture();
                recorder.WaitFor("CapturingStopped");

                byte[] played;
                // The played sound is read back from playback.wav in the speakers folder after
                // playback and capture have stopped.
                using (var reader = new WaveFileReader(Path.Combine(speakers, "playback.wav")))
                {
                    played = new byte[reader.Length];
                    reader.ReadExactly(played);
                }
                // what was played, silence left out, is a run of what was grabbed
                var sound = played.Where(b => b != 0).ToArray();
                Assert.True(sound.Length >= 17640, "played " + sound.Length + " bytes of sound");
                // Latin1 maps each byte to one character, so Contains checks for the played bytes
                // as an unbroken run in the grabbed bytes.
                Assert.Contains(Encoding.Latin1.GetString(sound), Encoding.Latin1.GetString(recorder.Samples));
            }
        }

        [Fact]
        public void EnablingPlaybackWithoutAPlaybackDeviceFails()
        {
            using (var devices = new DevicesFolder())
            using (var grabber = Factory.Instance.CreateStatefulAudioGrabber(devices.AddMicrophone("microphone"), "microphone"))
            {
                // Speakers is never read here, so no playback device exists.
                var recorder = CaptureAndEnablePlayback(grabber);
                recorder.WaitFor("EnablePlaybackFailed");
                // A failed enable leaves capture running.
                Assert.Equal(AudioGrabberState.Capturing, grabber.State);
            }
        }

        [Fact]
        public void UnpluggingThePlaybackDeviceFailsPlaybackButCaptureStillStops()
        {
            using (var devices = new DevicesFolder())
            using (var grabber = Factory.Instance.CreateStatefulAudioGrabber(devices.AddMicrophone("microphone"), "microphone"))
            {
                var speakers = devices.Speakers;
                var recorder = CaptureAndEnablePlayback(grabber);
                recorder.WaitFor("PlaybackStarted");

                // Deleting the folder unplugs the playback device.
                Directory.Delete(speakers, true);
                recorder.WaitFor("PlaybackFailed " + PlaybackFailureReason.DeviceDisabledOrUnplugged);

                grabber.StopCapture();
                recorder.WaitFor("CapturingStopped");
                Assert.Equal(AudioGrabberState.Idle, grabber.State);
            }
        }
    }
}
