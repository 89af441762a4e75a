/*
 * Deserializes a name change body into NameChangeMessage with Json.NET; DataProcessor selects it
 * for MessageTypes.NameChange.
 */
using Newtonsoft.Json;
using Obvirex.Clients.Photobooth.IosComms.Domain.Messages;

namespace Obvirex.Clients.Photobooth.IosComms.Domain.Converters
{
    public class NameChangeConverter : DataConverter
    {
        public override BaseMessage Convert(string data)
        {
            return JsonConvert.DeserializeObject<NameChangeMessage>(data);
        }

        public override int Type
        {
            get { return (int)MessageTypes.NameChange; }
        }
    }
}
