/*
 * Deserializes a print success body into PrintSuccessMessage with Json.NET; DataProcessor selects
 * it for MessageTypes.PrintSuccess.
 */
using Newtonsoft.Json;
using Obvirex.Clients.Photobooth.IosComms.Domain.Messages;

namespace Obvirex.Clients.Photobooth.IosComms.Domain.Converters
{
    public class PrintSuccessConverter : DataConverter
    {
        public override BaseMessage Convert(string data)
        {
            return JsonConvert.DeserializeObject<PrintSuccessMessage>(data);
        }

        public override int Type
        {
            get { return (int)MessageTypes.PrintSuccess; }
        }
    }
}
