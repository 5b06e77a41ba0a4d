/*
 * Holds shared timing values; CurrentTimeStamp gives whole milliseconds since the Unix epoch taken
 * in local time, not UTC.
 */
using System;

namespace DalraNo.GazeInput
{
    public static class Constants
    {
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0, DateTimeKind.Local);

        public const int NotConnectedRetryMilliseconds = 15000;

        public static long CurrentTimeStamp()
        {
            return (long)((DateTime.Now - UnixEpoch).TotalMilliseconds);
        }
    }
}
