/*
 * Forwards each ILog level to the static Log class, passing 1 as the second argument on every
 * call.
 */
using OCL_Logging;

namespace OAuth
{
    class DefaultLog : ILog
    {
        public void Info(string message)
        {
            Log.Info(message, 1);
        }

        public void Warn(string message)
        {
            Log.Warning(message, 1);
        }

        public void Error(string message)
        {
            Log.Error(message, 1);
        }
    }
}
