// Stand-in for the product's MediaInputDeviceUtilities library (the Windows device-path lookup),
// which this Linux machine lacks: a capture device's path is its .wav file's full path in the
// AUDIO_DEVICES folder (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using Stubs;

namespace MediaInputDeviceUtilities
{
    public class DeviceInfo
    {
        public IntPtr devInst;
        public string deviceIndex;
        public string friendlyName;
        public string devicePath;
    }

    public static class AudioVideoMapper
    {
        /// <summary>
        /// KSCATEGORY_AUDIO
        /// </summary>
        public static readonly Guid AmksCategoryAudio = new Guid("6994AD04-93EF-11D0-A3CC-00A0C9223196");

        /// <summary>
        /// Gives each entry the device path of the capture device at its deviceIndex.
        /// </summary>
        public static void GetAudioDevicePath(List<DeviceInfo> devices)
        {
            foreach (var device in devices)
            {
                int deviceNumber;
                if (int.TryParse(device.deviceIndex, NumberStyles.Integer, CultureInfo.InvariantCulture, out deviceNumber))
                {
                    device.devicePath = AudioDevicesFolder.CaptureDeviceFile(deviceNumber);
                }
            }
        }

        /// <summary>
        /// Gives each entry that is found in the category a non-zero device instance.
        /// </summary>
        public static void GetDeviceInstance(List<DeviceInfo> devices, Guid category)
        {
            var files = category == AmksCategoryAudio ? AudioDevicesFolder.CaptureDeviceFiles() : new string[0];
            foreach (var device in devices)
            {
                var index = Array.IndexOf(files, device.devicePath);
                if (index >= 0)
                {
                    device.devInst = new IntPtr(index + 1);
                }
            }
        }
    }
}
