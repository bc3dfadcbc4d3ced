using System;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service.Tools
{
    /// <summary>
    /// Short forms of the service log: an info line and an error.
    /// </summary>
    public static class Utils
    {
        public static void LogInfo(string message)
        {
            LogEx.LogInfo(message);
        }

        public static void LogError(Exception ex)
        {
            LogEx.LogError(ex);
        }
    }
}
