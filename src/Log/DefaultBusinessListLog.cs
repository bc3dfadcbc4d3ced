/*
 * Collects business log messages into a list the caller supplies: Init hands over the list, and
 * Append and AppendFormat add to it. Until a list is given, messages are dropped.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Log
{
    public class DefaultBusinessListLog : IBusinessListLog
    {
        private List<string> logList;

        public List<string> LogList
        {
            get
            {
                return logList;
            }
        }

        public void Init(List<string> logList)
        {
            this.logList = logList;
        }

        /// <summary>
        /// 日志追加消息
        /// </summary>
        /// <param name="message">消息文本</param>
        public void Append(string message)
        {
            // Before Init, or after Init with null, a message is discarded instead of throwing.
            // The caller keeps ownership of the list, so it sees every added message.
            if (logList == null)
            {
                return;
            }
            logList.Add(message);
        }

        /// <summary>
        /// 追加格式化消息，如：string.Format(messageFormat，args)；
        /// </summary>
        /// <param name="messageFormat">消息体格式化字符</param>
        /// <param name="args">参数列表</param>
        public void AppendFormat(string messageFormat, params object[] args)
        {
            Append(string.Format(messageFormat, args));
        }
    }
}
