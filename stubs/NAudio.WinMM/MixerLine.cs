// Stand-in for NAudio.WinMM's mixer (winmm.dll), which this Linux machine lacks: a capture device's
// recording level, kept per device for the process (see README.md).
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace NAudio.Mixer
{
    public class MixerLine
    {
        internal MixerLine(string device)
        {
            Controls = new[] { new UnsignedMixerControl(device) };
        }

        public IEnumerable<UnsignedMixerControl> Controls { get; private set; }
    }

    public class UnsignedMixerControl
    {
        private static readonly ConcurrentDictionary<string, double> Levels = new ConcurrentDictionary<string, double>();
        private readonly string _device;

        internal UnsignedMixerControl(string device)
        {
            _device = device;
        }

        public double Percent
        {
            get { return Levels.GetOrAdd(_device, 100); }
            set { Levels[_device] = value; }
        }
    }
}
