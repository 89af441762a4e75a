/*
 * Event data for an error raised while adding a device, with its udid.
 */
using System;

namespace Obvirex.Clients.Photobooth.IosComms.Domain
{
    public class ErrorDataEventArgs : EventArgs
    {
        public Exception Exception { get; set; }

        public string DeviceUdid { get; set; }
    }
}
