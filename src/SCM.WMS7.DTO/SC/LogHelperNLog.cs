using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.DTO.SC
{
    /// <summary>
    /// Error logging for the ported loading code; writes to the framework log.
    /// </summary>
    public static class LogHelperNLog
    {
        public static void Error(string message)
        {
            LogEx.LogError(message);
        }

        public static void Error(string message, global::System.Exception ex)
        {
            LogEx.LogError(message, ex);
        }
    }
}
