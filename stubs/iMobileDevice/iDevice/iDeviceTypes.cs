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
    /// What a native handle points to; a handle used after Dispose throws ObjectDisposedException,
    /// as a closed native handle does.
    /// </summary>
    public abstract class NativeHandle<T> : IDisposable where T : class
    {
        private T target;

        internal NativeHandle(T target)
        {
            this.target = target;
        }

        internal T Target
        {
            get
            {
                var current = target;
                if (current == null)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                return current;
            }
        }

        public void Dispose()
        {
            var disposable = Interlocked.Exchange(ref target, null) as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }
    }

    /// <summary>
    /// A device found in the folder of plugged-in devices, with the loopback address its app
    /// listens on.
    /// </summary>
    public class iDeviceHandle : NativeHandle<string>
    {
        internal iDeviceHandle(string address)
            : base(address)
        {
        }
    }

    /// <summary>
    /// An open connection to a device's app; disposing it closes the socket.
    /// </summary>
    public class iDeviceConnectionHandle : NativeHandle<Socket>
    {
        internal iDeviceConnectionHandle(Socket socket)
            : base(socket)
        {
        }
    }
}
