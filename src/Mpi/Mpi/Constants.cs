using System;

namespace Mpi
{
    /// <summary>
    /// Constants needed by this library to make it run
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// An infinite timeout, equivalent to TimeSpan.InfiniteTimeSpan
        /// </summary>
        public static TimeSpan Infinite =
            TimeSpan.FromMilliseconds(-1);

        /// <summary>
        /// A constant int used to indicate receiving messages from all ranks
        /// </summary>
        public static int AnySource = -1;

        /// <summary>
        /// A unique string used to indicate receiving messages with all tags
        /// </summary>
        public static string AnyTag =
            "c7b88095-fe81-4fae-8fa5-f61d31d27835";
    }
}
