// Stand-in for the product's DsServiceController library (the Windows service manager), which
// this Linux machine lacks: the Windows Audio service runs while the AUDIO_DEVICES folder exists.
using Stubs;

namespace DsServiceController
{
    public enum ServiceType
    {
        AudioSrv
    }

    public class ServiceController
    {
        public bool IsStopped(ServiceType serviceType)
        {
            return !AudioDevicesFolder.Exists;
        }
    }
}
