/*
 * Plain text message; Connector sends one with Text set to Ping as a keep-alive.
 */
namespace Obvirex.Clients.Photobooth.IosComms.Domain.Messages
{
    public class TextMessage : BaseMessage
    {
        public string Text { get;  set; }
    }
}
