/*
 * Debug-only assertion that throws a plain Exception carrying the message when the condition is
 * false.
 */
using System;
using System.Diagnostics;

namespace Shared
{
    namespace DebugInfo
    {
        public class DebugUtils
        {
            /// <summary>
            /// Conditional removes calls, including their arguments, unless DEBUG is defined.
            /// </summary>
            [Conditional("DEBUG")]
            [Obsolete("This is obsolote. Use Debug.Assert instead")]
            public static void Assert(bool condition, string message)
            {
                if (!condition)
                {
                    throw new Exception(message);
                }
            }
        }
    }
}
