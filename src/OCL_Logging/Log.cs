/*
 * Writes messages tagged Info, Warning or Error to Trace, prefixed with the type and method that
 * called the public method, or a caller further up when skipFrames is above zero.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace OCL_Logging
{
    public static class Log
    {
        /// <summary>
        /// NoInlining on all four methods keeps the frame count in Write exact, because an inlined
        /// method would drop a frame and name the wrong caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Info(string message, int skipFrames)
        {
            Write("Info", message, skipFrames);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string message, int skipFrames)
        {
            Write("Warning", message, skipFrames);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string message, int skipFrames)
        {
            Write("Error", message, skipFrames);
        }

        // Frame 0 is Write, 1 the public call above, 2 its direct caller; skipFrames goes further up.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Write(string level, string message, int skipFrames)
        {
            var method = new StackFrame(2 + skipFrames).GetMethod();
            // When skipFrames points past the top of the stack, GetMethod gives null and the names
            // print empty.
            Trace.WriteLine($"{level}: {method?.DeclaringType?.Name}.{method?.Name}: {message}");
        }
    }
}
