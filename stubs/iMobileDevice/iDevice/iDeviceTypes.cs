// Stand-in for the iDevice types of the imobiledevice-net binding (libimobiledevice): events,
// error codes and the device and connection handles, here over loopback TCP in place of USB.
using System;
using System.Net.Sockets;
using System.Threading;

namespace iMobileDevice.iDevice
{
    public delegate void iDeviceEventCallBack(ref iDeviceEvent devEvent, IntPtr userData);

    public enum iDeviceEventType
    {
        IDEVICE_DEVICE_ADD = 1,
        IDEVICE_DEVICE_REMOVE = 2,
    }

    public struct iDeviceEvent
    {
        public iDeviceEventType @event;
        public string udidString;
    }

    public enum iDeviceError
    {
        Success = 0,
        NoDevice = -1,
        UnknownError = -2,
    }

    public class iDeviceException : Exception
    {
        public iDeviceError ErrorCode { get; private set; }

        public iDeviceException(iDeviceError errorCode)
            : base("iDevice call failed: " + errorCode)
        {
            ErrorCode = errorCode;
        }
    }

    public static class iDeviceErrorExtensions
    {
        public static void ThrowOnError(this iDeviceError error)
        {
            if (error != iDeviceError.Success)
            {
                throw new iDeviceException(error);
            }
        }
    }

    /// <summary>
    /// A device found in the folder of plugged-in devices, with the loopback address its app
    /// listens on.
    /// </summary>
    public class iDeviceHandle : IDisposable
    {
        private string address;

        internal iDeviceHandle(string address)
        {
            this.address = address;
        }

        internal string Address
        {
            get
            {
                var current = address;
                if (current == null)
                {
                    throw new ObjectDisposedException(nameof(iDeviceHandle));
                }
                return current;
            }
        }

        public void Dispose()
        {
            address = null;
        }
    }

    /// <summary>
    /// An open connection to a device's app; disposing it closes the socket.
    /// </summary>
    public class iDeviceConnectionHandle : IDisposable
    {
        private Socket socket;

        internal iDeviceConnectionHandle(Socket socket)
        {
            this.socket = socket;
        }

        internal Socket Socket
        {
            get
            {
                var current = socket;
                if (current == null)
                {
                    throw new ObjectDisposedException(nameof(iDeviceConnectionHandle));
                }
                return current;
            }
        }

        public void Dispose()
        {
            var current = Interlocked.Exchange(ref socket, null);
            if (current != null)
            {
                current.Dispose();
            }
        }
    }
}
