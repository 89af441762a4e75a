/*
 * Event data naming the device that connected or disconnected.
 */
using System;

namespace Obvirex.Clients.Photobooth.IosComms.Domain
{
    public class DeviceEventArgs : EventArgs
    {
        public Device Device { get; set; }
    }
}
