/*
 * Deserializes a handshake body into HandShakeMessage with Json.NET; DataProcessor selects it for
 * MessageTypes.HandShake.
 */
using Newtonsoft.Json;
using Obvirex.Clients.Photobooth.IosComms.Domain.Messages;

namespace Obvirex.Clients.Photobooth.IosComms.Domain.Converters
{
    public class HandShakeConverter : DataConverter
    {
        public override BaseMessage Convert(string data)
        {
            return JsonConvert.DeserializeObject<HandShakeMessage>(data);
        }

        public override int Type
        {
            get { return (int)MessageTypes.HandShake; }
        }
    }
}
