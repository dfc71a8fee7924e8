// Stand-in for SimHub's logger: hands each message on to log4net (the host configures where it goes).
using log4net;

namespace SimHub.Logging
{
    public static class Current
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Current));

        public static void Info(object message) => Log.Info(message);

        public static void Warn(object message) => Log.Warn(message);

        public static void Error(object message) => Log.Error(message);

        public static void Debug(object message) => Log.Debug(message);
    }
}
