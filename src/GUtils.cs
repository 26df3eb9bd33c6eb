using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace GServer
{
    public static class GUtils
    {
        /// <summary>
        /// Milliseconds since the system started, as Environment.TickCount.
        /// </summary>
        public static int TickCount
        {
            get { return Environment.TickCount; }
        }

        /// <summary>
        /// The name of the method that calls it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentMethodName()
        {
            return new StackFrame(1).GetMethod().Name;
        }
    }
}
