using System.Collections.Generic;

namespace SCM.WMS7.Service.Log
{
    /// <summary>
    /// 列表日志
    /// </summary>
    public interface IBusinessListLog
    {
        /// <summary>
        /// Init receives the list from the caller, and LogList reads it back without a setter.
        /// </summary>
        List<string> LogList { get; }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="logList"></param>
        void Init(List<string> logList);
        /// <summary>
        /// 增加日志
        /// </summary>
        /// <param name="message"></param>
        void Append(string message);

        void AppendFormat(string messageFormat, params object[] args);
    }
}
