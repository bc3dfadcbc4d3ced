using System;

namespace SCM.WMS7.Service.Log
{
    /// <summary>
    /// The log that the services write as Log.LogEx: the framework's log.
    /// </summary>
    public static class LogEx
    {
        public static string GetTransactionId()
        {
            return Quantum.FrameWorkCore.Log.LogEx.GetTransactionId();
        }

        public static void SetTransactionId(string id)
        {
            Quantum.FrameWorkCore.Log.LogEx.SetTransactionId(id);
        }

        public static void LogInfo(string message, params object[] args)
        {
            Quantum.FrameWorkCore.Log.LogEx.LogInfo(message, args);
        }

        public static void LogDebug(string message, params object[] args)
        {
            Quantum.FrameWorkCore.Log.LogEx.LogDebug(message, args);
        }

        public static void LogError(string message)
        {
            Quantum.FrameWorkCore.Log.LogEx.LogError(message);
        }

        public static void LogError(Exception ex)
        {
            Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
        }

        public static void LogError(string message, Exception ex)
        {
            Quantum.FrameWorkCore.Log.LogEx.LogError(message, ex);
        }
    }
}
