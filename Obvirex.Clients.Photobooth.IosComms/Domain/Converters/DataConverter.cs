/*
 * Base for per-type JSON converters; DataProcessor picks one by comparing Type with the header
 * type.
 */
using Obvirex.Clients.Photobooth.IosComms.Domain.Messages;

namespace Obvirex.Clients.Photobooth.IosComms.Domain.Converters
{
    public abstract class DataConverter
    {
        public abstract BaseMessage Convert(string data);
        public virtual int Type { get { return 0; } }
    }
}
