/*
 * Deserializes a print request body into PrintRequestMessage with Json.NET; DataProcessor selects
 * it for MessageTypes.PrintRequest.
 */
using Newtonsoft.Json;
using Obvirex.Clients.Photobooth.IosComms.Domain.Messages;

namespace Obvirex.Clients.Photobooth.IosComms.Domain.Converters
{
    public class PrintRequestConverter : DataConverter
    {
        public override BaseMessage Convert(string data)
        {
            return JsonConvert.DeserializeObject<PrintRequestMessage>(data);
        }

        public override int Type
        {
            get { return (int)MessageTypes.PrintRequest; }
        }
    }
}
