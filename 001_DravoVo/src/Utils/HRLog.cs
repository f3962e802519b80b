using System;

namespace DravoVo.Utils
{
    /// <summary>
    /// Short log lines to the program's logger: errors and debugging traces.
    /// </summary>
    public static class HRLog
    {
        public static void Error(string message) => ServiceLocator.Default.Resolve<ILogger>()?.Error(new Exception(message));

        public static void Debug(string message) => ServiceLocator.Default.Resolve<ILogger>()?.Trace(message);
    }
}
