// Stand-in for the entry points of the imobiledevice-net binding (libimobiledevice): there is no
// native library to load, and the iDevice calls run over loopback TCP in place of USB.
namespace iMobileDevice
{
    public static class NativeLibraries
    {
        public static void Load()
        {
        }
    }

    public class LibiMobileDevice
    {
        private static readonly LibiMobileDevice instance = new LibiMobileDevice();

        public static LibiMobileDevice Instance
        {
            get { return instance; }
        }

        public iDevice.iDeviceApi iDevice { get; private set; }

        private LibiMobileDevice()
        {
            iDevice = new iDevice.iDeviceApi();
        }
    }
}
