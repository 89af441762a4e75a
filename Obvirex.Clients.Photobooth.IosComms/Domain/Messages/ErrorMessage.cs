/*
 * Error body from the device, read from the JSON keys domain, code and localized_description.
 */
using Newtonsoft.Json;

namespace Obvirex.Clients.Photobooth.IosComms.Domain.Messages
{
    public class ErrorMessage : BaseMessage
    {
        [JsonProperty("domain")]
        public string Domain { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("localized_description")]
        public string LocalizedDescription { get; set; }
    }
}
