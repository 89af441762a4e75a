/*
 * Print request body: image data, a type string, a copy count, and user, app version and device
 * identifiers, each mapped to a snake_case JSON key.
 */
using Newtonsoft.Json;

namespace Obvirex.Clients.Photobooth.IosComms.Domain.Messages
{
    public class PrintRequestMessage : BaseMessage
    {
        [JsonProperty("image_data")]
        public string ImageData { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("user_id")]
        public string UserId { get; set; }

        [JsonProperty("app_version")]
        public string AppVersion { get; set; }

        [JsonProperty("device_id")]
        public string DeviceId { get; set; }
    }
}
