/*
 * Checks the grabber's guards: null factory arguments, calls the current state does not allow, the
 * recording-level range, and that disposing mid-capture stops further samples.
 */
using System;
using System.Threading;
using Xunit;

namespace Cameras.AudioGrabber.Tests
{
    public class StateTests
    {
        [Fact]
        public void FactoryRefusesNullArguments()
        {
            Assert.Throws<ArgumentNullException>(() => Factory.Instance.CreateAudioGrabber(null));
            // The cast picks the overload that wraps an existing grabber.
            Assert.Throws<ArgumentNullException>(() => Factory.Instance.CreateStatefulAudioGrabber((IAudioGrabber)null));
        }

        [Fact]
        public void CallsThatTheStateDoesNotAllowThrowAndLeaveTheState()
        {
            using (var devices = new DevicesFolder())
            using (var grabber = Factory.Instance.CreateStatefulAudioGrabber(devices.AddMicrophone("microphone"), "microphone"))
            {
                var recorder = new Recorder(grabber);
                // Stopping while Idle throws and must not change the state.
                Assert.Throws<InvalidOperationException>(() => grabber.StopCapture());
                Assert.Equal(AudioGrabberState.Idle, grabber.State);

                grabber.StartCapture();
                recorder.WaitFor("CapturingStarted");
                // Starting again while Capturing throws too.
                Assert.Throws<InvalidOperationException>(() => grabber.StartCapture());
                Assert.Equal(AudioGrabberState.Capturing, grabber.State);
            }
        }

        [Fact]
        public void ChangeVolumeLevelSetsTheRecordingLevelWithinZeroToHundred()
        {
            using (var devices = new DevicesFolder())
            using (var grabber = Factory.Instance.CreateStatefulAudioGrabber(devices.AddMicrophone("microphone"), "microphone"))
            {
                grabber.ChangeVolumeLevel(40);
                Assert.Equal(40, grabber.VolumeLevel);

                // 101 and -1 lie just outside the allowed 0 to 100 range; both throw and keep the
                // level at 40.
                Assert.Throws<ArgumentOutOfRangeException>(() => grabber.ChangeVolumeLevel(101));
                Assert.Throws<ArgumentOutOfRangeException>(() => grabber.ChangeVolumeLevel(-1));
                Assert.Equal(40, grabber.VolumeLevel);
            }
        }

        [Fact]
        public void DisposeWhileCapturingStopsTheCapture()
        {
            using (var devices = new DevicesFolder())
            {
                var factory = Factory.Instance;
                // Built in steps so that samples are counted on the inner grabber directly, which
                // still shows whether capture goes on after the stateful grabber is disposed.
                var audioGrabber = factory.CreateAudioGrabber(factory.CreateAudioDevice(devices.AddMicrophone("microphone"), "microphone"));
                var grabber = factory.CreateStatefulAudioGrabber(audioGrabber);
                var samples = 0;
                audioGrabber.NewAudioSampleGrabbed += (s, e) => Interlocked.Increment(ref samples);
                var recorder = new Recorder(grabber);
                grabber.StartCapture();
                recorder.WaitFor("Sample");

                // Disposed while capturing, with no StopCapture call.
                grabber.Dispose();
                Assert.True(grabber.IsDisposed);
                Thread.Sleep(100); // a buffer already on its way
                var grabbed = Volatile.Read(ref samples);
                // 400 ms spans four 100 ms buffer periods; an unchanged count shows capture has
                // stopped.
                Thread.Sleep(400);
                Assert.Equal(grabbed, Volatile.Read(ref samples));
            }
        }
    }
}
