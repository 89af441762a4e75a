/*
 * Has no fields; Connector sends only the header for this type.
 */
namespace Obvirex.Clients.Photobooth.IosComms.Domain.Messages
{
    public class PrintSuccessMessage : BaseMessage
    {
    }
}
