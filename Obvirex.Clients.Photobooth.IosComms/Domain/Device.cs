/*
 * State for one device, shared by Connector's scanning and reading tasks; Connector locks the
 * Device instance itself while changing Connected, the handles or the task wrappers.
 */
using iMobileDevice.iDevice;

namespace Obvirex.Clients.Photobooth.IosComms.Domain
{
    public class Device
    {
        public bool Connected { get; set; }
        public string Name { get; private set; }
        public string Udid { get; private set; } 
        public iDeviceConnectionHandle Connection { get; set; }

        internal iDeviceHandle DeviceHandle;

        public TaskWrapper ScanningTask { get; set; }
        public TaskWrapper DataReadingTask { get; set; }

        public Device(string name, string udid)
        {
            Name = name;
            Udid = udid;
            Connected = false;
        }
    }
}
