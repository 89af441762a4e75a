/*
 * Converts PeerTalk frames between bytes and objects. Each frame has a 16-byte header of four
 * big-endian 32-bit fields (version, type, tag, payload size), followed by a UTF-8 body. The parse
 * methods read an incoming header and body. The CreatePTRequest overloads build outgoing frames.
 */
using System;
using System.Linq;
using System.Text;

namespace Obvirex.Clients.Photobooth.IosComms.USB
{
    public class PTHeader
    {
        public UInt32 Version { get; set; }
        public UInt32 Type { get; set; }
        public UInt32 Tag { get; set; }
        public UInt32 PayloadSize { get; set; }
    }

    public class PTBody
    {
        public string Content { get; set; }
    }

    public class PTProtocol
    {
        public PTHeader Header { get; set; }
        public PTBody Body { get; set; }
    }

    public class PeerTalk
    {
        public PTHeader CreateHeaderFromData(byte[] headerBuffer)
        {
            // Reverses the caller's buffer in place. On a little-endian host, each big-endian
            // field then reads correctly with BitConverter, but the field order is flipped, so
            // version ends up at offset 12 and payload size at offset 0.
            Array.Reverse(headerBuffer);
            var version = BitConverter.ToUInt32(headerBuffer, 12);
            var type = BitConverter.ToUInt32(headerBuffer, 8);
            var tag = BitConverter.ToUInt32(headerBuffer, 4);
            var payloadSize = BitConverter.ToUInt32(headerBuffer, 0);

            return new PTHeader() { Version = version, Type = type, Tag = tag, PayloadSize = payloadSize };
        }

        public PTBody CreateBodyFromData(byte[] bodyBuffer)
        {
            if (bodyBuffer.Length < 1)
            {
                return new PTBody() { Content = "" };
            }
            else
            {
                return new PTBody() { Content = Encoding.UTF8.GetString(bodyBuffer) };
            }
        }

        public byte[] CreatePTRequest(PTHeader header)
        {
            // A header-only request always advertises a zero payload size, whatever
            // header.PayloadSize holds.
            var payloadSize = BitConverter.GetBytes(0);
            var type = BitConverter.GetBytes(header.Type);
            var version = BitConverter.GetBytes(header.Version);
            var tag = BitConverter.GetBytes(header.Tag);

            // The fields are joined in reverse wire order and then the whole array is reversed.
            // The result is version, type, tag, size, each byte-swapped to big-endian on a
            // little-endian host.
            var headerBuffer = payloadSize.Concat(tag).Concat(type).Concat(version).ToArray();
            Array.Reverse(headerBuffer);

            return headerBuffer;
        }

        public byte[] CreatePTRequest(PTProtocol protocol)
        {
            var bodyBytes = Encoding.UTF8.GetBytes(protocol.Body.Content);
            // The size comes from the UTF-8 byte count, not the character count. For example, "é"
            // gives 2.
            var payloadSize = BitConverter.GetBytes(bodyBytes.Length);
            var type = BitConverter.GetBytes(protocol.Header.Type);
            var version = BitConverter.GetBytes(protocol.Header.Version);
            var tag = BitConverter.GetBytes(protocol.Header.Tag);

            var headerBuffer = payloadSize.Concat(tag).Concat(type).Concat(version).ToArray();
            Array.Reverse(headerBuffer);

            // The body bytes are appended after reversing, so they keep their original order.
            return headerBuffer.Concat(bodyBytes).ToArray();
        }
    }
}
