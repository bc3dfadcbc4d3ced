namespace SCM.WMS7.Service.Log
{
    /// <summary>
    /// The append methods collect messages and Log prints them. The transaction id can be set
    /// through the property setter or SetTransactionId, and GetNewTransactionId returns a new one.
    /// </summary>
    public interface IBusinessLog
    {
        /// <summary>
        /// 交易管理号
        /// </summary>
        string TransactionId { get; set; }
        /// <summary>
        /// 获取新的交易号
        /// </summary>
        string GetNewTransactionId();
        /// <param name="message"></param>
        void Append(string message);
        /// <summary>
        /// 格式化
        /// </summary>
        /// <param name="messageFormat"></param>
        /// <param name="args"></param>
        void AppendFormat(string messageFormat, params object[] args);
        /// <summary>
        /// 增加执行时间日志
        /// </summary>
        /// <param name="message"></param>
        void AppendExecuteDate(string message);
        /// <summary>
        /// 增加执行时间的日志
        /// </summary>
        /// <param name="messageFormat"></param>
        /// <param name="args"></param>
        void AppendExecuteDateFormat(string messageFormat, params object[] args);
        /// <summary>
        /// 打印日志
        /// </summary>
        void Log();

        /// <summary>
        /// 设置交易管理号
        /// </summary>
        /// <param name="transactionId"></param>
        void SetTransactionId(string transactionId);
    }
}
