/*
 * Rethrows an exception through ExceptionDispatchInfo, which keeps its original stack trace
 * instead of restarting it at the new throw.
 */
using System;
using System.Runtime.ExceptionServices;

namespace SCM.WMS7.Service
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// 重新throw Exception
        /// </summary>
        /// <param name="exception"></param>
        public static void ReThrow(this Exception exception)
        {
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }
}
