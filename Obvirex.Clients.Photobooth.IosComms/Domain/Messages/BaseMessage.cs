/*
 * Common base of all message types, returned bare when no converter matches.
 */
namespace Obvirex.Clients.Photobooth.IosComms.Domain.Messages
{
    public class BaseMessage
    {
    }
}
