// Stand-in helper, not product code: the folder named by the environment variable AUDIO_DEVICES
// plays this machine's Windows sound devices for the stand-ins in stubs/ (see README.md).
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Stubs
{
    internal static class AudioDevicesFolder
    {
        private static string Folder
        {
            get { return Environment.GetEnvironmentVariable("AUDIO_DEVICES"); }
        }

        /// <summary>
        /// The Windows Audio service runs while the folder exists.
        /// </summary>
        public static bool Exists
        {
            get { return !String.IsNullOrEmpty(Folder) && Directory.Exists(Folder); }
        }

        /// <summary>
        /// Each *.wav file directly in the folder is a capture device, numbered in ordinal order of file name.
        /// </summary>
        public static string[] CaptureDeviceFiles()
        {
            if (!Exists)
            {
                return new string[0];
            }

            var files = Directory.GetFiles(Path.GetFullPath(Folder), "*.wav");
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }

        public static string CaptureDeviceFile(int deviceNumber)
        {
            var files = CaptureDeviceFiles();
            return deviceNumber >= 0 && deviceNumber < files.Length ? files[deviceNumber] : null;
        }

        /// <summary>
        /// The subfolder speakers is the one playback device; null when there is none.
        /// </summary>
        public static string SpeakersFolder()
        {
            var speakers = Exists ? Path.Combine(Path.GetFullPath(Folder), "speakers") : null;
            return speakers != null && Directory.Exists(speakers) ? speakers : null;
        }

        /// <summary>
        /// Waits for the next 100 ms of sound on a device's clock; false once stop is signalled.
        /// </summary>
        public static bool WaitForNextBuffer(Stopwatch clock, ref long buffers, WaitHandle stop)
        {
            buffers++;
            return !stop.WaitOne((int)Math.Max(0, buffers * 100 - clock.ElapsedMilliseconds));
        }
    }
}
