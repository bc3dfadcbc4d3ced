/*
 * Buffers business log lines in a StringBuilder and writes them in one LogEx call under a
 * transaction id. Every Append variant ends in AppendFormat, which adds one line. Log writes the
 * whole buffer and then clears it, so a later Log writes only the lines added since. The
 * transaction id is read lazily from LogEx on first use unless the setter or SetTransactionId has
 * supplied one.
 */
using System;
using System.Text;

namespace SCM.WMS7.Service.Log
{
    using Quantum.FrameWorkCore.Log;

    public class DefaultBusinessLog : IBusinessLog
    {
        private string transactionId;

        private StringBuilder messages;

        public DefaultBusinessLog()
        {
            messages = new StringBuilder();
        }

        /// <summary>
        /// 日志ID
        /// </summary>
        public string TransactionId
        {
            get
            {
                // A null or empty id makes the next read generate one, so assigning "" does not
                // keep an empty id.
                if (string.IsNullOrEmpty(transactionId))
                {
                    transactionId = GenerateId();
                }
                return transactionId;
            }
            set
            {
                transactionId = value;
            }
        }

        /// <summary>
        /// 获取一个新的LogId
        /// </summary>
        /// <returns></returns>
        public string GetNewTransactionId()
        {
            // Returns a fresh id without storing it; the id used by Log stays unchanged.
            return LogEx.GetNewTransactionId();
        }

        private string GenerateId()
        {
            return LogEx.GetTransactionId();
        }

        /// <summary>
        /// 日志追加格式化处理文本
        /// </summary>
        /// <param name="messageFormat">消息体格式化字符</param>
        /// <param name="args">参数列表</param>
        public void AppendFormat(string messageFormat, params object[] args)
        {
            messages.AppendLine(string.Format(messageFormat, args));
        }

        /// <summary>
        /// 追加文本
        /// </summary>
        /// <param name="message">消息文本</param>
        public void Append(string message)
        {
            // Passing the message as an argument to "{0}" keeps braces inside it from being read
            // as format items.
            AppendFormat("{0}", message);
        }

        /// <summary>
        /// 日志追加日志执行日期
        /// </summary>
        /// <param name="message">执行时间</param>
        public void AppendExecuteDate(string message)
        {
            AppendExecuteDateFormat("{0}", message);
        }

        /// <summary>
        /// 日志追加格式化处理文本和日志执行日期
        /// </summary>
        /// <param name="messageFormat">消息体格式化字符</param>
        /// <param name="args">参数列表</param>
        public void AppendExecuteDateFormat(string messageFormat, params object[] args)
        {
            // The suffix ",<EXECUTE_DATE label>:<timestamp>" is added to the format string before
            // formatting, and the args fill the caller's placeholders. The timestamp pattern
            // separates date parts with colons and keeps four fractional-second digits.
            AppendFormat(messageFormat + "," + Quantum.FrameWorkCore.WebUI.C.R("EXECUTE_DATE") + ":" + DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss:ffff"), args);
        }

        public void Log()
        {
            // An empty buffer writes nothing and does not force a transaction id to be generated.
            if (messages.Length == 0)
            {
                return;
            }
            LogEx.LogBusinessByID(TransactionId, messages.ToString());
            // The buffer is cleared only after LogBusinessByID returns, so if that call throws,
            // the lines stay buffered for a later Log.
            messages.Clear();
        }

        public void SetTransactionId(string transactionId)
        {
            this.transactionId = transactionId;
        }
    }
}
