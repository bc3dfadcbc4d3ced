/*
 * Writes exceptions, lists and objects to the framework log as JSON. Lists are wrapped in
 * ActionResultData before serialization. Errors go to the error level; business exceptions, lists
 * and objects go to the info level.
 */
using System;
using System.Collections;
using System.Reflection;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 日志简单写入
    /// </summary>
    public static class LogExExt
    {
        /// <summary>
        /// 记录Log Error
        /// </summary>
        /// <param name="ex"></param>
        public static void LogError(Exception ex)
        {
            // GetCurrentMethod returns LogError itself, so the prefix is always
            // "LogExExt.LogError" and not the caller's name.
            var method = MethodBase.GetCurrentMethod();
            LogEx.LogError(method.DeclaringType.Name + "." + method.Name + ":" +
                           JsonConvert.JsonSerializer(ex, false));
        }

        /// <summary>
        /// 记录业务异常Log Info
        /// </summary>
        /// <param name="ex"></param>
        public static void LogFullException(string mouduleName, Exception ex)
        {
            // Only BusinessException is logged; any other exception type is ignored here.
            if (!(ex is BusinessException)) return;

            LogEx.LogInfo(mouduleName + ":" +
                          JsonConvert.JsonSerializer(ex, false));
        }

        /// <summary>
        /// 记录Log list格式
        /// </summary>
        /// <param name="obj"></param>
        public static void LogList(this IList obj)
        {
            // The list is wrapped in ActionResultData so it is logged in the same shape as an
            // action result.
            LogEx.LogInfo(JsonConvert.JsonSerializer(new ActionResultData<IList>(obj), false));
        }

        /// <summary>
        /// 记录Log Object
        /// </summary>
        /// <param name="obj"></param>
        public static void LogObject(this object obj)
        {
            LogEx.LogInfo(JsonConvert.JsonSerializer(obj, false));
        }

        /// <summary>
        /// 记录Log list
        /// </summary>
        /// <param name="obj"></param>
        public static void LogObject(this IList obj)
        {
            // A static argument typed as IList binds to this overload rather than
            // LogObject(object), so it gets the ActionResultData wrapping.
            LogEx.LogInfo(JsonConvert.JsonSerializer(new ActionResultData<IList>(obj), false));
        }
    }
}
