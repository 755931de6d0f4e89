/*
 * Part of Logging that keeps a StreamWriter in a static field, assigned through a setter that only
 * runs in debug builds.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace DradeNia.Logic
{
    /// <summary>
    /// Logging and diagnostics manager.
    /// </summary>
    public partial class Logging
    {
        private static StreamWriter sw;

        /// <summary>
        /// Calls to this method are dropped unless the conditional symbol "Debug" is defined where
        /// they are made.
        /// </summary>
        [Conditional("Debug")]
        public static void SetStreamWriter(StreamWriter writer)
        {
            sw = writer;
        }
    }
}
