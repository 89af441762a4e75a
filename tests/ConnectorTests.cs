/*
 * Exercises Connector the way a caller uses it. A TcpListener on a loopback address plays the
 * phone app on port 0xDEAF, and writing or deleting a file in the device folder plugs or unplugs
 * the phone. Each test gets a fresh fixture: its own loopback address, UDID and temp folder, and a
 * started connector whose events feed three blocking queues that the tests drain with a timeout.
 * Frames are built with the same PeerTalk the connector uses. They are read back as a raw 16-byte
 * header of four big-endian fields (version, type, tag, payload size) plus a UTF-8 body.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Obvirex.Clients.Photobooth.IosComms.Domain;
using Obvirex.Clients.Photobooth.IosComms.Domain.Converters;
using Obvirex.Clients.Photobooth.IosComms.Domain.Messages;
using Obvirex.Clients.Photobooth.IosComms.USB;
using Xunit;

namespace Obvirex.Clients.Photobooth.IosComms.Tests
{
    /// <summary>
    /// The jobs of Connector, joined as a caller joins it, with a TcpListener on a loopback address
    /// playing the phone app and devices plugged in through stubs/iMobileDevice's folder. The folder
    /// is a process-wide setting, so these tests stay in one class and run one at a time.
    /// </summary>
    public class ConnectorTests : IDisposable
    {
        /// <summary>
        /// Upper bound for every wait: taking an event, a pending connection, a spin or a socket
        /// read.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        private static int lastAddress = 20;

        private readonly string folder;
        private readonly string udid;
        private readonly string deviceFile;
        private readonly IPAddress address;
        private readonly PeerTalk peerTalk = new PeerTalk();
        private readonly Connector connector;
        private readonly List<Socket> phoneConnections = new List<Socket>();
        private readonly BlockingCollection<Device> connected = new BlockingCollection<Device>();
        private readonly BlockingCollection<Device> disconnected = new BlockingCollection<Device>();
        private readonly BlockingCollection<ReceiveDataEventArgs> received = new BlockingCollection<ReceiveDataEventArgs>();
        /// <summary>
        /// Created only when a test starts listening. A test that never listens leaves it null,
        /// which Dispose checks.
        /// </summary>
        private TcpListener phone;
        /// <summary>
        /// When set, the receive handler throws after queuing the event. This lets a test see how
        /// the connector treats a failing handler.
        /// </summary>
        private bool handlerThrows;

        public ConnectorTests()
        {
            var n = Interlocked.Increment(ref lastAddress);
            address = IPAddress.Parse("127.0.0." + n);
            udid = "phone-" + n;
            folder = Path.Combine(Path.GetTempPath(), "ioscomms-tests-" + Guid.NewGuid());
            deviceFile = Path.Combine(folder, udid);
            Directory.CreateDirectory(folder);
            // The variable is set before connector.Start, because subscribing reads the folder
            // setting at that call.
            Environment.SetEnvironmentVariable("IMOBILEDEVICE_STUB_DEVICES", folder);

            connector = new Connector(new DataProcessor(new DataConverter[]
            {
                new TextMessageConverter(),
                new HandShakeConverter(),
                new ErrorMessageConverter(),
                new NameChangeConverter(),
                new PrintRequestConverter(),
                new PrintSuccessConverter()
            }), peerTalk);
            // This name is what the handshake test expects back in server_name.
            connector.PrinterName = "Booth";
            connector.OnDeviceConnected += (sender, e) =>
            {
                connected.Add(e.Device);
            };
            connector.OnDeviceDisconnected += (sender, e) =>
            {
                disconnected.Add(e.Device);
            };
            connector.OnDeviceReceiveObject += (sender, e) =>
            {
                received.Add(e);
                if (handlerThrows)
                {
                    throw new InvalidOperationException("handler failed");
                }
            };
            connector.OnReceivedError += (sender, e) =>
            {
            };
            connector.Start();
        }

        public void Dispose()
        {
            // The connector is disposed first, before the phone sockets and the folder it watches
            // are removed. Directory.Delete with true also removes any device files the test left
            // behind.
            connector.Dispose();
            foreach (var socket in phoneConnections)
            {
                socket.Dispose();
            }

            if (phone != null)
            {
                phone.Stop();
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ConnectsAPluggedInDeviceOnceItsAppListens()
        {
            File.WriteAllText(deviceFile, address.ToString());
            // The device is listed as soon as its file appears. For the next 1200 ms no connected
            // event arrives while nothing listens on its address.
            Assert.True(SpinWait.SpinUntil(() => connector.ConnectedDevices.Any(d => d.Udid == udid), Timeout));
            Device device;
            Assert.False(connected.TryTake(out device, 1200));

            ListenAndAccept();
            device = Take(connected);
            Assert.Equal(udid, device.Udid);
            Assert.True(device.Connected);
        }

        [Fact]
        public void AnswersAHandshakeWithThePrinterNameAndTheSameTag()
        {
            var socket = PlugIn();
            Send(socket, Frame(420, 7, "{}"));

            var reply = ReadFrame(socket);
            // The handshake reply keeps type 420 and the request's tag 7. Assert.Empty shows the
            // handshake never reaches OnDeviceReceiveObject.
            Assert.Equal(420u, Field(reply.Item1, 4));
            Assert.Equal(7u, Field(reply.Item1, 8));
            Assert.Equal("{\"server_name\":\"Booth\"}", reply.Item2);
            Assert.Empty(received);
        }

        [Fact]
        public void ReceivesEveryKindOfMessageSentBackToBack()
        {
            var socket = PlugIn();
            // All six frames go out in one Send. The 150000-character image makes one message span
            // many socket reads.
            var image = new string('A', 150000);
            Send(socket, Frame(101, 1, "{\"Text\":\"Hi\"}"),
                Frame(421, 2, "{\"domain\":\"print\",\"code\":5,\"localized_description\":\"jam\"}"),
                Frame(422, 3, "{\"server_name\":\"Booth 2\"}"),
                Frame(423, 4, "{\"image_data\":\"" + image + "\",\"type\":\"4x6\",\"count\":2,\"user_id\":\"u\"}"),
                Frame(424, 5, "{}"),
                Frame(999, 6, "{\"what\":1}"));

            var messages = Enumerable.Range(0, 6).Select(i => Take(received)).ToList();
            Assert.Equal(new uint[] {101, 421, 422, 423, 424, 999}, messages.Select(m => m.MessageType));
            Assert.Equal(new uint[] {1, 2, 3, 4, 5, 6}, messages.Select(m => m.Tag));
            Assert.All(messages, m => Assert.Equal(udid, m.Device.Udid));
            Assert.Equal("Hi", Assert.IsType<TextMessage>(messages[0].Message).Text);
            Assert.Equal(5, Assert.IsType<ErrorMessage>(messages[1].Message).Code);
            Assert.Equal("Booth 2", Assert.IsType<NameChangeMessage>(messages[2].Message).ServerName);
            var request = Assert.IsType<PrintRequestMessage>(messages[3].Message);
            Assert.Equal(image, request.ImageData);
            Assert.Equal(2, request.Count);
            Assert.IsType<PrintSuccessMessage>(messages[4].Message);
            // Type 999 has no converter, and the test expects a bare BaseMessage for it.
            Assert.IsType<BaseMessage>(messages[5].Message);
        }

        [Fact]
        public void SendsAMessageAsOneBigEndianFrame()
        {
            var socket = PlugIn();
            var device = connector.ConnectedDevices.Single();

            var sent = connector.WriteObjectToDevice(device, new NameChangeMessage() {ServerName = "Booth é"},
                (uint) MessageTypes.NameChange, 0x01020304);

            var frame = ReadFrame(socket);
            var body = "{\"server_name\":\"Booth é\"}";
            // Worked frame: version 1; type 0x01A6 = 422; tag 0x01020304 as bytes 1,2,3,4; payload
            // 26. The body is 25 characters, and é takes two UTF-8 bytes, so it is 26 bytes. The
            // return value is 16 + 26 = 42.
            Assert.Equal(new byte[] {0, 0, 0, 1, 0, 0, 0x01, 0xA6, 1, 2, 3, 4, 0, 0, 0, 26}, frame.Item1);
            Assert.Equal(body, frame.Item2);
            Assert.Equal(16 + Encoding.UTF8.GetByteCount(body), (int) sent);
        }

        [Fact]
        public void SendsPrintSuccessAsAHeaderOnlyAndNothingToADeviceNotConnected()
        {
            var socket = PlugIn();
            var device = connector.ConnectedDevices.Single();

            Assert.Equal(16u, connector.WriteObjectToDevice(device, new PrintSuccessMessage(),
                (uint) MessageTypes.PrintSuccess, 9));
            var frame = ReadFrame(socket);
            // PrintSuccess goes out as a header with payload 0, and 16 is returned. The next frame
            // must then be a ping, which shows no body bytes followed.
            Assert.Equal(new byte[] {0, 0, 0, 1, 0, 0, 0x01, 0xA8, 0, 0, 0, 9, 0, 0, 0, 0}, frame.Item1);
            Assert.Equal("{\"Text\":\"Ping\"}", ReadFrame(socket, true).Item2);

            // A device the connector does not hold gets nothing, and the call returns 0.
            Assert.Equal(0u, connector.WriteObjectToDevice(new Device("other", "other"), new TextMessage(),
                (uint) MessageTypes.TextMessage, 1));
        }

        [Fact]
        public void PingsEvery500MsAndReconnectsWhenThePingFails()
        {
            var socket = PlugIn();
            ReadPing(socket);
            var clock = Stopwatch.StartNew();
            ReadPing(socket);
            // The gap between two pings must fall between 300 and 1500 ms.
            Assert.InRange(clock.ElapsedMilliseconds, 300, 1500);

            socket.Dispose();
            phone.Stop();
            // Socket and listener are closed, and the wait gives failed pings and reconnect
            // attempts time to run against nothing. Listening again must then bring a second
            // connected event.
            Thread.Sleep(1500);
            ListenAndAccept();
            Assert.Equal(udid, Take(connected).Udid);
        }

        [Fact]
        public void UnpluggingStopsScanningAndReadingAndReportsIt()
        {
            var socket = PlugIn();
            var device = connector.ConnectedDevices.Single();
            File.Delete(deviceFile);
            socket.Dispose();

            Assert.Equal(udid, Take(disconnected).Udid);
            // After unplugging, the device must leave the list and both of its tasks must be
            // cleared to null, not merely stopped.
            Assert.True(SpinWait.SpinUntil(() => connector.ConnectedDevices.Count == 0 &&
                                                 device.ScanningTask == null && device.DataReadingTask == null,
                Timeout));
        }

        [Fact]
        public void AFailedReadReportsADisconnectAndAJsonErrorDropsOnlyItsFrame()
        {
            var socket = PlugIn();
            // Frame 1 has cut-off JSON. Only frame 2 is delivered, and no disconnect follows, so a
            // JSON error drops just its own frame.
            Send(socket, Frame(101, 1, "{\"Text\":"), Frame(101, 2, "{\"Text\":\"ok\"}"));
            Assert.Equal(2u, Take(received).Tag);
            Assert.Empty(disconnected);

            handlerThrows = true;
            // A throwing handler still gets frame 3, then causes a disconnect. Frame 4 is not
            // delivered within one second.
            Send(socket, Frame(101, 3, "{\"Text\":\"boom\"}"));
            Assert.Equal(3u, Take(received).Tag);
            Assert.Equal(udid, Take(disconnected).Udid);
            Send(socket, Frame(101, 4, "{\"Text\":\"late\"}"));
            ReceiveDataEventArgs late;
            Assert.False(received.TryTake(out late, 1000));

            handlerThrows = false;
            // The listener is still open, so the connector reconnects on its own.
            var again = Accept();
            Assert.Equal(udid, Take(connected).Udid);
            Send(again, Frame(101, 5, "{\"Text\":\"again\"}"));
            Assert.Equal(5u, Take(received).Tag);

            // 20 bytes is the 16-byte header plus 4 of the body. Shutting down the send side then
            // ends the read mid-frame, which must be reported as a disconnect.
            again.Send(Frame(101, 6, "{\"Text\":\"cut short\"}").Take(20).ToArray());
            again.Shutdown(SocketShutdown.Send);
            Assert.Equal(udid, Take(disconnected).Udid);
        }

        [Fact]
        public void DisconnectAllClosesConnectionsAndScanningReconnects()
        {
            var socket = PlugIn();
            connector.DisconnectAll();

            // DisconnectAll closes the socket but keeps the device listed, so scanning connects it
            // again on the same listener.
            Assert.True(IsClosed(socket));
            Assert.Equal(udid, connector.ConnectedDevices.Single().Udid);
            Accept();
            Assert.Equal(udid, Take(connected).Udid);
        }

        [Fact]
        public void DisposeClosesConnectionsStopsScanningAndEmptiesTheList()
        {
            var socket = PlugIn();
            connector.Dispose();

            Assert.Empty(connector.ConnectedDevices);
            Assert.True(IsClosed(socket));
            // A new device file and a 1.5 s wait check that the disposed connector no longer
            // watches the folder or dials the listener.
            File.WriteAllText(Path.Combine(folder, "phone-late"), address.ToString());
            Thread.Sleep(1500);
            Assert.Empty(connector.ConnectedDevices);
            Assert.False(phone.Pending());
        }

        /// <summary>
        /// Plugs the phone in, accepts the library's connection and waits for the connected event,
        /// leaving one ready connection for the test.
        /// </summary>
        private Socket PlugIn()
        {
            File.WriteAllText(deviceFile, address.ToString());
            var socket = ListenAndAccept();
            Assert.Equal(udid, Take(connected).Udid);
            return socket;
        }

        private Socket ListenAndAccept()
        {
            phone = new TcpListener(address, 0xDEAF);
            phone.Start();
            return Accept();
        }

        private Socket Accept()
        {
            // Waiting on Pending with a timeout fails the test within 5 s. A direct AcceptSocket
            // would block forever if the library never connects.
            Assert.True(SpinWait.SpinUntil(() => phone.Pending(), Timeout));
            var socket = phone.AcceptSocket();
            // The receive timeout makes a read that gets nothing fail instead of hanging the test.
            socket.ReceiveTimeout = (int) Timeout.TotalMilliseconds;
            phoneConnections.Add(socket);
            return socket;
        }

        private byte[] Frame(uint type, uint tag, string body)
        {
            return peerTalk.CreatePTRequest(new PTProtocol()
            {
                Header = new PTHeader() {Version = 1, Type = type, Tag = tag},
                Body = new PTBody() {Content = body}
            });
        }

        private static void Send(Socket socket, params byte[][] frames)
        {
            // Frames are joined into one buffer, so they arrive back to back as a single send.
            socket.Send(frames.SelectMany(f => f).ToArray());
        }

        /// <summary>
        /// Reads the next frame as its raw header and its body, passing over pings unless asked for.
        /// </summary>
        private static Tuple<byte[], string> ReadFrame(Socket socket, bool ping = false)
        {
            while (true)
            {
                var header = ReadExactly(socket, 16);
                // The body length is the payload-size field at offset 12.
                var body = Encoding.UTF8.GetString(ReadExactly(socket, (int) Field(header, 12)));
                // A ping is type 101 with tag 0. It is skipped unless asked for, so replies can be
                // read between pings.
                if (ping || Field(header, 4) != 101 || Field(header, 8) != 0)
                {
                    return Tuple.Create(header, body);
                }
            }
        }

        private static void ReadPing(Socket socket)
        {
            var ping = ReadFrame(socket, true);
            // Only the first 12 bytes are compared; the payload size is checked through the body
            // that follows.
            Assert.Equal(new byte[] {0, 0, 0, 1, 0, 0, 0, 101, 0, 0, 0, 0}, ping.Item1.Take(12));
            Assert.Equal("{\"Text\":\"Ping\"}", ping.Item2);
        }

        private static byte[] ReadExactly(Socket socket, int count)
        {
            var data = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = socket.Receive(data, read, count - read, SocketFlags.None);
                // A zero-byte read means the library closed mid-frame, which fails the test.
                Assert.NotEqual(0, n);
                read += n;
            }
            return data;
        }

        private static uint Field(byte[] header, int offset)
        {
            // Fields are big-endian, so bytes 0,0,0x01,0xA6 read as 422.
            return BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(offset));
        }

        /// <summary>
        /// True once the library's end of the connection is closed, passing over what it sent before.
        /// </summary>
        private static bool IsClosed(Socket socket)
        {
            var buffer = new byte[1024];
            try
            {
                // Receive returns 0 after an orderly close, which counts as closed once earlier
                // data is drained.
                while (socket.Receive(buffer) > 0)
                {
                }
                return true;
            }
            catch (SocketException e)
            {
                // A reset also counts as closed. Any other error, such as the 5 s receive timeout,
                // returns false.
                return e.SocketErrorCode == SocketError.ConnectionReset;
            }
        }

        private static T Take<T>(BlockingCollection<T> events)
        {
            T item;
            // Fails the test if no event arrives within Timeout.
            Assert.True(events.TryTake(out item, Timeout));
            return item;
        }
    }
}
