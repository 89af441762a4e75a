/*
 * Turns a JSON message body into a message object chosen by its numeric type.
 */
using Obvirex.Clients.Photobooth.IosComms.Domain.Messages;

namespace Obvirex.Clients.Photobooth.IosComms.Domain
{
    public interface IDataProcessor
    {
        BaseMessage Convert(string data, uint type);
    }
}
