/*
 * Numeric message types carried in the Type field of the PeerTalk header.
 */
namespace Obvirex.Clients.Photobooth.IosComms.Domain
{
    public enum MessageTypes
    {
       TextMessage = 101,
       HandShake = 420,
       Error = 421,
       NameChange = 422,
       PrintRequest = 423,
       PrintSuccess = 424,
    }
}
