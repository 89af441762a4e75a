// A plain stand-in for the photobooth app on the phone (a device is not rebuilt). It plugs itself in
// through the folder of devices that stubs/iMobileDevice reads (the same setting,
// IMOBILEDEVICE_STUB_DEVICES), listens on port 0xDEAF for the library, sends each line of standard
// input, "TYPE TAG JSON", as one PeerTalk frame and prints each frame that it receives. At the end of
// its input it waits a moment for replies, unplugs itself and exits.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Obvirex.Clients.Photobooth.IosComms.USB;

namespace PhoneApp
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: PhoneApp UDID [LOOPBACK_ADDRESS]");
                return 1;
            }

            var address = IPAddress.Parse(args.Length > 1 ? args[1] : "127.0.0.1");
            var folder = Environment.GetEnvironmentVariable("IMOBILEDEVICE_STUB_DEVICES")
                         ?? Path.Combine(Path.GetTempPath(), "imobiledevice-stub-devices");
            var deviceFile = Path.Combine(folder, args[0]);
            var listener = new TcpListener(address, 0xDEAF);
            listener.Start();
            Directory.CreateDirectory(folder);
            File.WriteAllText(deviceFile, address.ToString());
            Console.WriteLine("plugged in " + args[0] + " at " + address + "; waiting for the library");

            var peerTalk = new PeerTalk();
            using (var client = listener.AcceptTcpClient())
            {
                var stream = client.GetStream();
                Console.WriteLine("connected");
                var reader = new Thread(() => PrintFrames(stream, peerTalk));
                reader.IsBackground = true;
                reader.Start();

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var parts = line.Split(new[] {' '}, 3);
                    if (parts.Length < 2)
                    {
                        continue;
                    }

                    var frame = peerTalk.CreatePTRequest(new PTProtocol()
                    {
                        Header = new PTHeader() {Version = 1, Type = uint.Parse(parts[0]), Tag = uint.Parse(parts[1])},
                        Body = new PTBody() {Content = parts.Length > 2 ? parts[2] : ""}
                    });
                    stream.Write(frame, 0, frame.Length);
                }

                Thread.Sleep(2000);
                File.Delete(deviceFile);
                Console.WriteLine("unplugged");
            }

            listener.Stop();
            return 0;
        }

        private static void PrintFrames(NetworkStream stream, PeerTalk peerTalk)
        {
            try
            {
                while (true)
                {
                    var headerData = new byte[16];
                    stream.ReadExactly(headerData);
                    var header = peerTalk.CreateHeaderFromData(headerData);
                    var bodyData = new byte[header.PayloadSize];
                    stream.ReadExactly(bodyData);
                    Console.WriteLine("received " + header.Type + " tag " + header.Tag + ": " +
                                      peerTalk.CreateBodyFromData(bodyData).Content);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Console.WriteLine("connection closed");
            }
        }
    }
}
