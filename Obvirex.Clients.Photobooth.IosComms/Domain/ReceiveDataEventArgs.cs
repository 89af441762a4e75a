/*
 * Event data for a received message: the converted object, its device, and the raw header type and
 * tag, which a handler can reuse to reply.
 */
using System;
using Obvirex.Clients.Photobooth.IosComms.Domain.Messages;

namespace Obvirex.Clients.Photobooth.IosComms.Domain
{
    public class ReceiveDataEventArgs : EventArgs
    {
        public BaseMessage Message { get; set; }
        public Device Device { get; set; }
        public uint MessageType { get; set; }
        public uint Tag { get; set; }
    }
}
