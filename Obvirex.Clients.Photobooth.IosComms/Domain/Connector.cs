/*
 * Tracks iOS devices attached over USB through libimobiledevice and exchanges JSON messages with
 * an app on each one, using PeerTalk framing. Start subscribes deviceEvent to device add and
 * remove events. An add creates a Device and a scanning task that connects to the device, then
 * keeps pinging it every 500 ms and reconnects after a failed ping. Once a device is connected, a
 * reading task per device reads headers and payloads. It answers handshakes itself and passes
 * other messages through the IDataProcessor before raising OnDeviceReceiveObject. Device state
 * shared by these tasks is read and changed under a lock on the Device instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using iMobileDevice;
using iMobileDevice.iDevice;
using iMobileDevice.Lockdown;
using Obvirex.Clients.Photobooth.IosComms.Domain.Messages;
using Obvirex.Clients.Photobooth.IosComms.USB;

namespace Obvirex.Clients.Photobooth.IosComms.Domain
{
    public class Connector : IDisposable
    {
        /// <summary>
        /// Turns received JSON bodies into message objects by header type; only HandleReceivedData
        /// uses it.
        /// </summary>
        private readonly IDataProcessor dataProcessor;
        /// <summary>
        /// Builds outgoing PeerTalk frames and parses incoming headers and bodies.
        /// </summary>
        private readonly PeerTalk peerTalk;
        /// <summary>
        /// Start passes this instance to idevice_event_subscribe; holding it in a field keeps the
        /// delegate reachable while native code may still call it.
        /// </summary>
        private iDeviceEventCallBack callback;
        /// <summary>
        /// Devices known from add events, at most one per udid. Entries leave on a remove event or
        /// in Dispose, but stay through DisconnectAll and UnsafeDisconnect so scanning can
        /// reconnect them.
        /// </summary>
        public List<Device> ConnectedDevices = new List<Device>();
        /// <summary>
        /// Raised from the scanning task after a connection is made and the reading task is
        /// started.
        /// </summary>
        public event DeviceConnectionEventHandler OnDeviceConnected;
        /// <summary>
        /// Raised on a remove event after the device's tasks are cancelled, and from the reading
        /// task when a receive fails.
        /// </summary>
        public event DeviceConnectionEventHandler OnDeviceDisconnected;
        /// <summary>
        /// Raised on the reading task's thread for each message that is not a handshake.
        /// </summary>
        public event DeviceReceiveDataEventHandler OnDeviceReceiveObject;
        /// <summary>
        /// Raised when handling an add event throws a LockdownException.
        /// </summary>
        public event ErrorDataEventHandler OnReceivedError;

        /// <summary>
        /// Sent as ServerName in handshake replies and read at reply time, so a change applies to
        /// the next handshake.
        /// </summary>
        public string PrinterName;

        public Connector(IDataProcessor dataProcessor, PeerTalk peerTalk)
        {
            this.dataProcessor = dataProcessor;
            this.peerTalk = peerTalk;
            // Loads the native libimobiledevice binaries before any LibiMobileDevice call is made.
            NativeLibraries.Load();
            callback = ConnectionEvent();
        }

        public iDeviceEventCallBack ConnectionEvent()
        {
            return new iDeviceEventCallBack(deviceEvent);
        }

        /// <summary>
        /// Called from native code for device events; event types other than add and remove pass
        /// through the switch untouched.
        /// </summary>
        private void deviceEvent(ref iDeviceEvent devEvent, IntPtr data)
        {
            switch (devEvent.@event)
            {
                case iDeviceEventType.IDEVICE_DEVICE_ADD:
                    try
                    {
                        var udid = devEvent.udidString;
                        // A repeated add for a udid already tracked is ignored, so there is one
                        // Device and one scanning task per udid.
                        if (ConnectedDevices.Any(a => a.Udid.Equals(udid)))
                        {
                            break;
                        }

                        // The udid doubles as the device name.
                        var connectingDevice = new Device(udid, udid);
                        // TaskWrapper starts the task inside its constructor, before ScanningTask
                        // is assigned. Holding the device lock makes the first
                        // GetDeviceInfoAndCallBack wait for the assignment; without it, that call
                        // could see ScanningTask null and end scanning at once.
                        lock (connectingDevice)
                        {
                            connectingDevice.ScanningTask = new TaskWrapper((cancelToken) =>
                            {
                                return Task.Run(() =>
                                {
                                    // Repeats every 500 ms until GetDeviceInfoAndCallBack returns
                                    // true, which happens on cancellation or when the device is
                                    // reported gone; while connected, this loop acts as the
                                    // keep-alive ping.
                                    while (!GetDeviceInfoAndCallBack(connectingDevice))
                                    {
                                        Thread.Sleep(500);
                                    }
                                }, cancelToken);
                            });
                        }

                        // Added only after the scanning task is already running.
                        ConnectedDevices.Add(connectingDevice);
                    }
                    catch (LockdownException e)
                    {
                        // The device is not added to ConnectedDevices when this is raised.
                        OnReceivedError(this, new ErrorDataEventArgs()
                        {
                            Exception = e,
                            DeviceUdid = devEvent.udidString
                        });
                    }
                    break;
                case iDeviceEventType.IDEVICE_DEVICE_REMOVE:
                    var udidString = devEvent.udidString;
                    // A remove for an unknown udid does nothing.
                    var disconnectingDevice = ConnectedDevices.FirstOrDefault(f => f.Udid.Equals(udidString));
                    if (disconnectingDevice != null)
                    {
                        // Cancelling and clearing under the lock makes the scanning and reading
                        // loops see the change at their next check and stop.
                        lock (disconnectingDevice)
                        {
                            ConnectedDevices.Remove(disconnectingDevice);
                            if (disconnectingDevice.DataReadingTask != null)
                            {
                                disconnectingDevice.DataReadingTask.Cancel();
                                disconnectingDevice.DataReadingTask = null;
                            }

                            if (disconnectingDevice.ScanningTask != null)
                            {
                                disconnectingDevice.ScanningTask.Cancel();
                                disconnectingDevice.ScanningTask = null;
                            }
                        }
                        OnDeviceDisconnected(this, new DeviceEventArgs()
                        {
                            Device = disconnectingDevice
                        });
                    }
                    break;
            }
        }

        /// <summary>
        /// Drops the current connection but leaves the scanning task running, so the next scan
        /// round finds Connected false and connects again. It takes no lock; callers in this class
        /// hold the device lock. Clearing DataReadingTask lets the next connection start a new
        /// reader.
        /// </summary>
        public void UnsafeDisconnect(Device device)
        {
            device.Connected = false;
            if (device.DataReadingTask != null)
            {
                device.DataReadingTask.Cancel();
                device.DataReadingTask = null;
            }

            if (device.Connection != null)
            {
                device.Connection.Dispose();
                device.Connection = null;
                device.DeviceHandle.Dispose();
                device.DeviceHandle = null;
            }
        }

        /// <summary>
        /// One scanning round: true ends the scanning loop, false runs it again after 500 ms. A
        /// cleared or cancelled ScanningTask, or an iDeviceException with NoDevice, returns true;
        /// any other exception returns false so polling goes on.
        /// </summary>
        private bool GetDeviceInfoAndCallBack(Device device)
        {
            try
            {
                lock (device)
                {
                    if (device.ScanningTask == null || device.ScanningTask.IsCancellationRequested)
                    {
                        return true;
                    }

                    // While connected, each round sends a Ping; 0 bytes sent means the link is
                    // gone, so the connection is dropped and the next round reconnects.
                    if (device.Connected)
                    {
                        if (WriteObjectToDevice(device, new TextMessage() {Text = "Ping"},
                            (uint) MessageTypes.TextMessage, 0) == 0)
                        {
                            UnsafeDisconnect(device);
                        }
                        return false;
                    }

                    iDeviceHandle devHandle;
                    // ThrowOnError turns a failure into an iDeviceException, which the catch below
                    // sorts into stop or retry.
                    LibiMobileDevice.Instance.iDevice.idevice_new(out devHandle, device.Udid).ThrowOnError();
                    iDeviceConnectionHandle iPhoneConnection;
                    // Connects to the fixed port 0xDEAF; on a non-zero result the new handle is
                    // freed and the device stays disconnected until the next round.
                    if (LibiMobileDevice.Instance.iDevice.idevice_connect(devHandle,
                        0xDEAF,
                        out iPhoneConnection) != 0)
                    {
                        devHandle.Dispose();
                        UnsafeDisconnect(device);
                        return false;
                    }
                    // Handle and connection are stored together; UnsafeDisconnect, DisconnectAll
                    // and Dispose release both.
                    device.Connection = iPhoneConnection;
                    device.DeviceHandle = devHandle;
                    device.Connected = true;
                }

                // Runs after the lock is released; no second reader starts if one is already set.
                // The method then returns false, so scanning goes on as the ping loop.
                StartReceivingDataFromDevice(device);
                OnDeviceConnected(this, new DeviceEventArgs()
                {
                    Device = device
                });
            }
            catch (iDeviceException e)
            { 
                // NoDevice means the udid is no longer attached, so scanning stops; other iDevice
                // errors retry.
                return e.ErrorCode == iDeviceError.NoDevice;
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// No device is tracked until this subscribes the callback for add and remove events.
        /// </summary>
        public void Start()
        {
            LibiMobileDevice.Instance.iDevice.idevice_event_subscribe(callback, IntPtr.Zero);
        }

        #region DisposingLogic

        public void Dispose()
        {
            // Ends the add and remove events that Start subscribed to, so no device is added after.
            LibiMobileDevice.Instance.iDevice.idevice_event_unsubscribe();
            // Works on a copy, because the list is cleared once every device is shut down.
            foreach (var device in ConnectedDevices.ToList())
            {
                lock (device)
                {
                    // Unlike DisconnectAll, this also cancels scanning, so no device reconnects.
                    if (device.ScanningTask != null)
                    {
                        device.ScanningTask.Cancel();
                        device.ScanningTask = null;
                    }

                    if (device.DataReadingTask != null)
                    {
                        device.DataReadingTask.Cancel();
                        device.DataReadingTask = null;
                    }

                    if (device.Connection != null)
                    {
                        device.Connection.Dispose();
                        device.Connection = null;
                    }

                    if (device.DeviceHandle != null)
                    {
                        device.DeviceHandle.Dispose();
                        device.DeviceHandle = null;
                    }

                    device.Connected = false;
                }
            }
            ConnectedDevices.RemoveAll(d => true);
        }

        #endregion

        /// <summary>
        /// Serializes data to JSON with Json.NET and sends it as one PeerTalk message. Returns the
        /// bytes sent, or 0 when the device has no live connection, which the ping check treats as
        /// a lost link.
        /// </summary>
        public uint WriteObjectToDevice<T>(Device device, T data, uint messageType, uint tag)
        {
            var builder = new StringBuilder();
            using (var textWriter = new StringWriter(builder))
            {
                using (var jsonWriter = new JsonTextWriter(textWriter))
                {
                    jsonWriter.QuoteChar = '"';

                    var ser = new JsonSerializer();
                    ser.Serialize(jsonWriter, data);
                    return WriteDataToDevice(device, builder.ToString(), messageType, tag);
                }
            }
        }

        /// <summary>
        /// Connected and Connection are copied under the device lock, and the send uses the copy
        /// without holding the lock.
        /// </summary>
        private uint WriteDataToDevice(Device device, string data, uint messageType, uint tag)
        {
            bool isDisconnected;
            iDeviceConnectionHandle connection = null;
            lock (device)
            {
                connection = device.Connection;
                isDisconnected = device.Connected == false || connection == null;
            }

            if (isDisconnected)
            {
                return 0;
            }

            // Each outgoing frame has version 1 and the caller's type and tag.
            var message = new PTProtocol()
            {
                Header = new PTHeader()
                {
                    Tag = tag,
                    Type = messageType,
                    Version = 1,

                },
                Body = new PTBody()
                {
                    Content = data
                }
            };

            // For PrintSuccess only the header frame is built and sent; the serialized JSON in
            // data is not sent.
            if (message.Header.Type == (uint)MessageTypes.PrintSuccess)
            {
                var headerData = peerTalk.CreatePTRequest(message.Header);
                uint headerBytesSent = 0;
                LibiMobileDevice.Instance.iDevice.idevice_connection_send(connection, headerData,
                    (uint) headerData.Length, ref headerBytesSent);
                return headerBytesSent;
            }
            // Other types go as header plus body, both built by PeerTalk from the whole message.
            var messageData = peerTalk.CreatePTRequest(message);

            uint bytesSent = 0;
            LibiMobileDevice.Instance.iDevice.idevice_connection_send(connection, messageData,
                (uint) messageData.Length, ref bytesSent);
            return bytesSent;
        }

        /// <summary>
        /// Starts a reader only when none is set, so a reconnect while a reader is still set does
        /// not add a second one.
        /// </summary>
        private void StartReceivingDataFromDevice(Device device)
        {
            lock (device)
            {
                if (device.DataReadingTask != null)
                {
                    return;
                }
                // Assigned under the lock for the same reason as ScanningTask in deviceEvent: the
                // new task checks DataReadingTask under this lock and stops if it sees null.
                device.DataReadingTask = GetDataReadingTaskForDevice(device);
            }
        }

        /// <summary>
        /// Builds a task that loops: check for cancellation, wait while disconnected, read one
        /// framed message, dispatch it. It ends on cancellation, when DataReadingTask is cleared,
        /// or after any exception other than a JsonException.
        /// </summary>
        private TaskWrapper GetDataReadingTaskForDevice(Device device)
        {
            return new TaskWrapper((cancelToken) => {

                return Task.Run(() =>
                {
                    var shouldContinueReadingData = true;
                    while (shouldContinueReadingData)
                    {
                        bool isDisconnected;
                        iDeviceConnectionHandle connection = null;
                        lock (device)
                        {
                            // Stops once the wrapper is cancelled or removed, as a remove event,
                            // Dispose or DisconnectAll does.
                            var t = device.DataReadingTask;
                            if (t == null || t.IsCancellationRequested)
                            {
                                shouldContinueReadingData = false;
                                break;
                            }

                            connection = device.Connection;
                            isDisconnected = device.Connected == false || connection == null;
                        }

                        // Waits in 500 ms steps until scanning reconnects the device.
                        if (isDisconnected)
                        {
                            Thread.Sleep(500);
                            continue;
                        }

                        try
                        {
                            uint bytesReceived = 0;
                            // The header is read as a fixed 16 bytes; CreateHeaderFromData gives
                            // its type, tag and payload size.
                            var headerBuffer = new byte[16];
                            LibiMobileDevice.Instance.iDevice.idevice_connection_receive(connection, headerBuffer,
                                (uint) headerBuffer.Length, ref bytesReceived);
                            // A read with no bytes restarts the loop, checking for cancellation
                            // again first.
                            if (bytesReceived <= 0)
                            {
                                continue;
                            }
                            var ptHeader = peerTalk.CreateHeaderFromData(headerBuffer);

                            // The payload is read in pieces of at most 100000 bytes until
                            // PayloadSize bytes are gathered. For PayloadSize 250000 and full
                            // reads that is 100000, 100000, then 50000. A failed read throws into
                            // the disconnect path below.
                            var rawData = new byte[0];
                            var chunk = new byte[100000];

                            while (rawData.Length < ptHeader.PayloadSize)
                            {
                                LibiMobileDevice.Instance.iDevice.idevice_connection_receive(connection,
                                    chunk,
                                    (uint) Math.Min(chunk.Length, ptHeader.PayloadSize - rawData.Length),
                                    ref bytesReceived).ThrowOnError();
                                rawData = rawData.Concat(chunk.Take((int) bytesReceived)).ToArray();
                            }

                            // A handshake is answered here with PrinterName and the request's tag;
                            // its payload is not parsed and no event is raised for it.
                            if (ptHeader.Type == (uint) MessageTypes.HandShake)
                            {
                                WriteObjectToDevice(device,
                                    new HandShakeMessage()
                                    {
                                        ServerName = PrinterName
                                    },
                                    (uint) MessageTypes.HandShake, ptHeader.Tag);
                            }
                            else
                            {
                                var ptBody = peerTalk.CreateBodyFromData(rawData);
                                // The converter and the OnDeviceReceiveObject handlers run on this
                                // task. A JsonException from them or from body parsing is
                                // swallowed and reading goes on; any other exception disconnects
                                // the device.
                                HandleReceivedData(ptHeader, ptBody, device);
                            }
                        }
                        catch (JsonException)
                        {
                        }
                        catch (Exception)
                        {
                            // The device has disconnected or failed: its connection is dropped, so
                            // scanning connects it again, and it is reported as disconnected.
                            lock (device)
                            {
                                UnsafeDisconnect(device);
                            }
                            OnDeviceDisconnected(this, new DeviceEventArgs()
                            {
                                Device = device
                            });
                            // Returning ends this task; UnsafeDisconnect already cleared
                            // DataReadingTask, so the next connection starts a new reader.
                            shouldContinueReadingData = false;
                            return;
                        }
                    }
                }, cancelToken);
            });
        }

        /// <summary>
        /// An unknown type yields a plain BaseMessage. The tag is passed on so a handler can reply
        /// with the same tag through WriteObjectToDevice.
        /// </summary>
        private void HandleReceivedData(PTHeader header, PTBody body, Device device)
        {
            var convertedMessage = dataProcessor.Convert(body.Content, header.Type);
            OnDeviceReceiveObject(this, new ReceiveDataEventArgs()
            {
                Message = convertedMessage,
                MessageType = header.Type,
                Device = device,
                Tag = header.Tag
            });
        }

        /// <summary>
        /// Drops every connection but keeps the scanning tasks and the device list, so the next
        /// scan round reconnects each device that is still attached and starts its reader again.
        /// </summary>
        public void DisconnectAll()
        {
            foreach (var device in ConnectedDevices.ToList())
            {
                lock (device)
                {
                    if (device.DataReadingTask != null)
                    {
                        device.DataReadingTask.Cancel();
                        device.DataReadingTask = null;
                    }

                    if (device.Connection != null)
                    {
                        device.Connection.Dispose();
                        device.Connection = null;
                    }

                    if (device.DeviceHandle != null)
                    {
                        device.DeviceHandle.Dispose();
                        device.DeviceHandle = null;
                    }

                    device.Connected = false;
                }
            }
        }
    }

    /// <summary>
    /// Signature for OnDeviceConnected and OnDeviceDisconnected.
    /// </summary>
    public delegate void DeviceConnectionEventHandler(object sender, DeviceEventArgs e);
    public delegate void DeviceReceiveDataEventHandler(object sender, ReceiveDataEventArgs e);
    public delegate void ErrorDataEventHandler(object sender, ErrorDataEventArgs e);
}
