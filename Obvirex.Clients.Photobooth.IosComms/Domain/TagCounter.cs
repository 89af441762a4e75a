/*
 * Hands out message tags from the upper half of the uint range, never below int.MaxValue.
 */
namespace Obvirex.Clients.Photobooth.IosComms.Domain
{
    public static class TagCounter
    {
        private static uint _counter = int.MaxValue;

        public static uint GetNextCount()
        {
            // Wraps instead of overflowing: the first call returns 2147483648, and the call after
            // 4294967295 returns 2147483647.
            if (_counter == uint.MaxValue)
            {
                _counter = int.MaxValue;
            }
            else
            {
                _counter++;
            }
            return _counter;
        }


    }
}
