/*
 * Runs a photobooth print server from the command line. It builds a DataProcessor with one
 * converter per message kind and gives it, with a PeerTalk framer, to a Connector. The printer is
 * named from the first argument before Start. Connect, disconnect and error events are only
 * logged, and each received object goes to Received, which answers print requests. Each later line
 * of standard input renames the printer and is pushed to every connected device, and end of input
 * disposes the connector.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Obvirex.Clients.Photobooth.IosComms.Domain;
using Obvirex.Clients.Photobooth.IosComms.Domain.Converters;
using Obvirex.Clients.Photobooth.IosComms.Domain.Messages;
using Obvirex.Clients.Photobooth.IosComms.USB;

namespace Obvirex.Clients.Photobooth.IosComms.Example
{
    /// <summary>
    /// What a photobooth program does with the library: connects the phones plugged in, answers
    /// their print requests, and takes each line of standard input as the printer's new name.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without a printer name there is nothing to answer handshakes with, so the program
            // exits with code 1.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example PRINTER_NAME");
                return 1;
            }

            var dataProcessor = new DataProcessor(new DataConverter[]
            {
                new TextMessageConverter(),
                new HandShakeConverter(),
                new ErrorMessageConverter(),
                new NameChangeConverter(),
                new PrintRequestConverter(),
                new PrintSuccessConverter()
            });
            var connector = new Connector(dataProcessor, new PeerTalk());
            connector.PrinterName = args[0];
            connector.OnDeviceConnected += (sender, e) =>
            {
                Console.WriteLine("connected " + e.Device.Udid);
            };
            connector.OnDeviceDisconnected += (sender, e) =>
            {
                Console.WriteLine("disconnected " + e.Device.Udid);
            };
            connector.OnReceivedError += (sender, e) =>
            {
                Console.WriteLine("error " + e.DeviceUdid + ": " + e.Exception.Message);
            };
            connector.OnDeviceReceiveObject += (sender, e) =>
            {
                Received(connector, e);
            };
            // Start comes after every handler is attached, so no early event finds a handler
            // missing.
            connector.Start();

            string line;
            // Console.ReadLine gives null at end of input, which ends the loop and the program.
            while ((line = Console.ReadLine()) != null)
            {
                connector.PrinterName = line;
                // ToList copies the list first, so a device that joins or leaves during the sends
                // does not disturb the loop.
                foreach (var device in connector.ConnectedDevices.ToList())
                {
                    // Each rename gets a fresh tag from TagCounter, which the tests show counts
                    // upward from above int.MaxValue.
                    connector.WriteObjectToDevice(device, new NameChangeMessage() {ServerName = line},
                        (uint) MessageTypes.NameChange, TagCounter.GetNextCount());
                }
            }

            connector.Dispose();
            return 0;
        }

        /// <summary>
        /// Logs every received object as JSON, but replies only to a PrintRequestMessage. Every
        /// other type returns after the log line.
        /// </summary>
        private static void Received(Connector connector, ReceiveDataEventArgs e)
        {
            Console.WriteLine("received " + e.MessageType + " tag " + e.Tag + ": " +
                              JsonConvert.SerializeObject(e.Message));
            var request = e.Message as PrintRequestMessage;
            if (request == null)
            {
                return;
            }

            // The ?? "" guard reports 0 characters when the request carries no image data.
            Console.WriteLine("print request: count " + request.Count + ", type " + request.Type + ", user " +
                              request.UserId + ", image data " + (request.ImageData ?? "").Length + " characters");
            // The PrintSuccess reply reuses the request's tag, so the phone can pair the answer
            // with its request.
            connector.WriteObjectToDevice(e.Device, new PrintSuccessMessage(), (uint) MessageTypes.PrintSuccess,
                e.Tag);
        }
    }
}
