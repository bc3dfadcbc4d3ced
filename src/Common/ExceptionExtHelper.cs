/*
 * Builds one log-ready string from an exception: the stack trace and a comma, then a message; a
 * null exception gives an empty string.
 */
using System;


namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 异常信息扩展客户端
    /// </summary>
    public static class ExceptionExtHelper
    {
        /// <summary>
        /// 获取异常信息处理
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static string GetExMsg(this Exception ex)
        {
            if (ex == null)
            {
                return string.Empty;
            }
            string msg = string.Empty;
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                msg = ex.StackTrace + ",";
            }
            // Only one level of inner exception is read, and an empty inner message falls back to
            // the outer exception's own message.
            if (ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message))
            {
                msg = msg + ex.InnerException.Message;
            }
            else
            {
                msg = msg + ex.Message;
            }
            return msg;

        }
    }
}
