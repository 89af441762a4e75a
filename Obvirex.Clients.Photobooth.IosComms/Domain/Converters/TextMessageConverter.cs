/*
 * Deserializes a text body into TextMessage with Json.NET; DataProcessor selects it for
 * MessageTypes.TextMessage.
 */
using Newtonsoft.Json;
using Obvirex.Clients.Photobooth.IosComms.Domain.Messages;

namespace Obvirex.Clients.Photobooth.IosComms.Domain.Converters
{
    public class TextMessageConverter : DataConverter
    {
        public override BaseMessage Convert(string data)
        {
            return JsonConvert.DeserializeObject<TextMessage>(data);
        }

        public override int Type
        {
            get { return (int) MessageTypes.TextMessage; }
        }
    }
}
