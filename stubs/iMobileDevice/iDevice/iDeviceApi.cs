// Stand-in for the iDevice API of the imobiledevice-net binding (libimobiledevice), over loopback
// TCP in place of USB and usbmuxd. The devices plugged in are the files of one folder, named by the
// environment variable IMOBILEDEVICE_STUB_DEVICES (by default imobiledevice-stub-devices under the
// temp folder): a file named by a device's UDID holds the loopback address its app listens on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace iMobileDevice.iDevice
{
    public class iDeviceApi
    {
        private CancellationTokenSource watching;

        internal iDeviceApi()
        {
        }

        /// <summary>
        /// Watches the folder read at this call on a background thread and reports each device file
        /// that appears (those already there first) and each one that goes, every 500 ms. As the
        /// native library keeps one callback, a new subscription ends the one before it.
        /// </summary>
        public iDeviceError idevice_event_subscribe(iDeviceEventCallBack callback, IntPtr userData)
        {
            idevice_event_unsubscribe();
            var folder = DevicesFolder();
            var stop = new CancellationTokenSource();
            watching = stop;
            var watcher = new Thread(() => WatchDevices(folder, callback, userData, stop.Token));
            watcher.IsBackground = true;
            watcher.Start();
            return iDeviceError.Success;
        }

        /// <summary>
        /// Ends the watching that the last subscription started; its callback is called no more.
        /// </summary>
        public iDeviceError idevice_event_unsubscribe()
        {
            var stop = Interlocked.Exchange(ref watching, null);
            if (stop != null)
            {
                stop.Cancel();
            }
            return iDeviceError.Success;
        }

        public iDeviceError idevice_new(out iDeviceHandle device, string udid)
        {
            device = null;
            try
            {
                device = new iDeviceHandle(File.ReadAllText(Path.Combine(DevicesFolder(), udid)).Trim());
                return iDeviceError.Success;
            }
            catch (IOException)
            {
                return iDeviceError.NoDevice;
            }
        }

        public iDeviceError idevice_connect(iDeviceHandle device, ushort port, out iDeviceConnectionHandle connection)
        {
            connection = null;
            IPAddress address;
            if (!IPAddress.TryParse(device.Target, out address))
            {
                return iDeviceError.UnknownError;
            }

            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(address, port);
            }
            catch (SocketException)
            {
                socket.Dispose();
                return iDeviceError.UnknownError;
            }
            connection = new iDeviceConnectionHandle(socket);
            return iDeviceError.Success;
        }

        public iDeviceError idevice_connection_send(iDeviceConnectionHandle connection, byte[] data, uint len,
            ref uint sentBytes)
        {
            var socket = connection.Target;
            return Transfer(() => socket.Send(data, 0, (int) len, SocketFlags.None), ref sentBytes);
        }

        public iDeviceError idevice_connection_receive(iDeviceConnectionHandle connection, byte[] data, uint len,
            ref uint receivedBytes)
        {
            var socket = connection.Target;
            return Transfer(() => socket.Receive(data, 0, (int) len, SocketFlags.None), ref receivedBytes);
        }

        /// <summary>
        /// A socket that fails, or whose other end has closed, gives 0 bytes and a failure rather
        /// than an exception, as the native call does.
        /// </summary>
        private static iDeviceError Transfer(Func<int> socketCall, ref uint count)
        {
            try
            {
                count = (uint) socketCall();
            }
            catch (SocketException)
            {
                count = 0;
            }
            catch (ObjectDisposedException)
            {
                count = 0;
            }
            return count == 0 ? iDeviceError.UnknownError : iDeviceError.Success;
        }

        private static string DevicesFolder()
        {
            return Environment.GetEnvironmentVariable("IMOBILEDEVICE_STUB_DEVICES")
                   ?? Path.Combine(Path.GetTempPath(), "imobiledevice-stub-devices");
        }

        private static void WatchDevices(string folder, iDeviceEventCallBack callback, IntPtr userData,
            CancellationToken stop)
        {
            var reported = new HashSet<string>();
            while (!stop.IsCancellationRequested)
            {
                var present = DeviceFiles(folder);
                foreach (var udid in present.Except(reported).OrderBy(u => u).ToList())
                {
                    reported.Add(udid);
                    Report(callback, iDeviceEventType.IDEVICE_DEVICE_ADD, udid, userData);
                }

                foreach (var udid in reported.Except(present).ToList())
                {
                    reported.Remove(udid);
                    Report(callback, iDeviceEventType.IDEVICE_DEVICE_REMOVE, udid, userData);
                }
                stop.WaitHandle.WaitOne(500);
            }
        }

        private static HashSet<string> DeviceFiles(string folder)
        {
            try
            {
                return new HashSet<string>(Directory.GetFiles(folder).Select(Path.GetFileName));
            }
            catch (DirectoryNotFoundException)
            {
                return new HashSet<string>();
            }
        }

        private static void Report(iDeviceEventCallBack callback, iDeviceEventType type, string udid, IntPtr userData)
        {
            var devEvent = new iDeviceEvent()
            {
                @event = type,
                udidString = udid
            };
            callback(ref devEvent, userData);
        }
    }
}
