/*
 * Handshake body; Connector sends ServerName under server_name in its replies.
 */
using Newtonsoft.Json;

namespace Obvirex.Clients.Photobooth.IosComms.Domain.Messages
{
    public class HandShakeMessage : BaseMessage
    {
        [JsonProperty("server_name")]
        public string ServerName { get; set; }
    }
}
