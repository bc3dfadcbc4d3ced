/*
 * Business log under a transaction id, which can be set or newly generated. Messages are appended
 * plain or with the execution date, formatted or not, and Log is a separate call.
 */
namespace SCM.WMS7.Service.Log;

/// <summary>
/// 业务日志
/// </summary>
public interface IBusinessLog
{
    /// <summary>
    /// 交易ID
    /// </summary>
    string TransactionId { get; set; }

    /// <summary>
    /// 获取交易ID
    /// </summary>
    string GetNewTransactionId();

    void Append(String message);

    void AppendFormat(String messageFormat, params object[] args);

    void AppendExecuteDate(String message);

    void AppendExecuteDateFormat(String messageFormat, params object[] args);

    void Log();

    void SetTransactionId(string transactionId);
}
