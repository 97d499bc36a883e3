/*
 * Turns a stored device path into a ready NAudio wave-in capture object, and supplies an output
 * device for playback. Lookup lists every wave-in device in index order, passes that list to
 * AudioVideoMapper, and picks the first entry whose devicePath equals DevicePath. That entry's
 * position in the list is also its NAudio device number. The chosen device gets the first 16-bit
 * format it reports support for, from a fixed preference order. Null comes back when nothing
 * matches or when the device query throws an MmException.
 */
using System;
using System.Collections.Generic;
using MediaInputDeviceUtilities;
using NAudio.Wave;

namespace Cameras.AudioGrabber
{
    class AudioDevice : IAudioDevice
    {
        
        /// <summary>
        /// The first argument becomes DevicePath and the second DisplayName; the device lookup
        /// matches on DevicePath only.
        /// </summary>
        public AudioDevice(string deviceId, string deviceDisaplyName)
        {
            DisplayName = deviceDisaplyName;
            DevicePath = deviceId;
        }

        public string DisplayName { get; private set; }
        public string DevicePath { get; private set; }

        /// <summary>
        /// Returns null without listing devices when DisplayName is null or empty; otherwise it
        /// returns the result of the path search, which can also be null.
        /// </summary>
        public WaveInEvent CreateAudioCaptureDevice()
        {
            if (!String.IsNullOrEmpty(DisplayName))
            {
                return FindWaveInDeviceUsingDevicePath();
            }

            return null;
        }

        WaveInEvent FindWaveInDeviceUsingDevicePath()
        {
            try
            {
                List<DeviceInfo> audioDevices = GetAudioDeviceList();

                // Entries are indexed by device number in the loop below, so the search runs only
                // when the list has at least one entry per wave-in device.
                if (audioDevices.Count >= WaveIn.DeviceCount)
                {
                    for (int n = 0; n < WaveIn.DeviceCount; n++)
                    {
                        if (DevicePath.Equals(audioDevices[n].devicePath))
                        {
                            // n works as both the list index and the NAudio device number because
                            // GetAudioDeviceList adds its entries in device order.
                            return new WaveInEvent() { DeviceNumber = n, WaveFormat = GetDefaultRecommendedWaveFormat(n) };
                        }
                    }
                }
            }
            catch (NAudio.MmException)
            {
                // Ignore invalid device.
            }
            return null;
        }

        private static List<DeviceInfo> GetAudioDeviceList()
        {
            List<DeviceInfo> audioDeviceList = new List<DeviceInfo>();
            // Builds one entry per wave-in device, keyed by its index as an invariant-culture
            // string and named by the product name the driver reports.
            for (int n = 0; n < WaveIn.DeviceCount; n++)
            {
                audioDeviceList.Add(new DeviceInfo()
                {
                    devInst = IntPtr.Zero,
                    deviceIndex = n.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    friendlyName = WaveIn.GetCapabilities(n).ProductName,
                });
            }

            // devicePath is not set in the initializer above; the comparison in
            // FindWaveInDeviceUsingDevicePath reads it only after these calls.
            AudioVideoMapper.GetAudioDevicePath(audioDeviceList);
            AudioVideoMapper.GetDeviceInstance(audioDeviceList, AudioVideoMapper.AmksCategoryAudio);
            return audioDeviceList;
        }

        /// <summary>
        /// The type is fully qualified because inside this namespace the plain name WaveFormat
        /// resolves to the local struct. Stereo is checked before mono, and within each group the
        /// order is 44.1, 22.05, 11.025, then 48 kHz. For example, a device that supports only 48
        /// kHz mono fails seven checks and gets 48000 Hz, 16 bit, 1 channel.
        /// </summary>
        NAudio.Wave.WaveFormat GetDefaultRecommendedWaveFormat(int deviceNumber)
        {
            WaveInCapabilities c = WaveIn.GetCapabilities(deviceNumber);
            //supports 44.1kHz CD quality stereo, good
            if (c.SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_4S16))
            {
                return new NAudio.Wave.WaveFormat(44100, 16, 2);
            }
            //supports 22kHz good quality stereo, ok
            if (c.SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_2S16))
            {
                return new NAudio.Wave.WaveFormat(22050, 16, 2);
            }
            //supports 11kHz okish quality stereo, not great
            if (c.SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_1S16))
            {
                return new NAudio.Wave.WaveFormat(11025, 16, 2);
            }
            //supports 48kHz stereo
            if (c.SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_48S16))
            {
                return new NAudio.Wave.WaveFormat(48000, 16, 2);
            }
            //supports 44.1kHz CD quality mono, good
            if (c.SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_4M16))
            {
                return new NAudio.Wave.WaveFormat(44100, 16, 1);
            }
            //supports 22kHz good quality mono, ok
            if (c.SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_2M16))
            {
                return new NAudio.Wave.WaveFormat(22050, 16, 1);
            }
            //supports 11kHz okish quality mono, not great
            if (c.SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_1M16))
            {
                return new NAudio.Wave.WaveFormat(11025, 16, 1);
            }
            //supports 48kHz mono
            if (c.SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_48M16))
            {
                return new NAudio.Wave.WaveFormat(48000, 16, 1);
            }

            //use CD standard with the device's own channel count
            return new NAudio.Wave.WaveFormat(44100, 16, c.Channels);
        }

        /// <summary>
        /// Returns null when the system reports no output devices; otherwise it returns a
        /// WaveOutEvent with default settings that is not tied to this capture device.
        /// </summary>
        public IWavePlayer CreatePlaybackDevice()
        {
            if (WaveOut.DeviceCount <= 0)
            {
                return null;
            }

            return new WaveOutEvent();
        }
    }
}
