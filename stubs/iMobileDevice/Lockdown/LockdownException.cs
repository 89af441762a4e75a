// Stand-in for the lockdown error of the imobiledevice-net binding; nothing here raises it.
using System;

namespace iMobileDevice.Lockdown
{
    public class LockdownException : Exception
    {
    }
}
