/*
 * Sends a received body to the first converter whose Type equals the header type and returns that
 * converter's message. With no match it returns an empty BaseMessage; if two converters share a
 * Type, the earlier one in the array wins.
 */
using System.Linq;
using Obvirex.Clients.Photobooth.IosComms.Domain.Converters;
using Obvirex.Clients.Photobooth.IosComms.Domain.Messages;

namespace Obvirex.Clients.Photobooth.IosComms.Domain
{
    public class DataProcessor : IDataProcessor
    {
        private readonly DataConverter[] converters;

        public DataProcessor(DataConverter[] converters)
        {
            this.converters = converters;
        }

        public BaseMessage Convert(string data, uint type)
        {
            var converter = converters.FirstOrDefault(f => f.Type == type);
            return converter == null ? new BaseMessage() : converter.Convert(data);
        }
    }
}
