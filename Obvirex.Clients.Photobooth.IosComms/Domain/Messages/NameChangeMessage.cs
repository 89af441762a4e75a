/*
 * Name change body, with ServerName read from server_name.
 */
using Newtonsoft.Json;

namespace Obvirex.Clients.Photobooth.IosComms.Domain.Messages
{
    public class NameChangeMessage : BaseMessage
    {
        [JsonProperty("server_name")]
        public string ServerName { get; set; }
    }
}
