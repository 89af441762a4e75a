/*
 * Deserializes an error body into ErrorMessage with Json.NET; DataProcessor selects it when the
 * header type is MessageTypes.Error.
 */
using Newtonsoft.Json;
using Obvirex.Clients.Photobooth.IosComms.Domain.Messages;

namespace Obvirex.Clients.Photobooth.IosComms.Domain.Converters
{
    public class ErrorMessageConverter : DataConverter
    {
        public override BaseMessage Convert(string data)
        {
            return JsonConvert.DeserializeObject<ErrorMessage>(data);
        }

        public override int Type
        {
            get { return (int)MessageTypes.Error; }
        }
    }
}
