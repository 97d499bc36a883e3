/*
 * Plain mutable value holding a sample format's bit depth, rate and channels.
 */
namespace Cameras.AudioGrabber
{
    public struct WaveFormat
    {
        public int BitsPerSample { get; set; }
        public int SampleRate { get; set; }
        public int Channels { get; set; }
    }
}
