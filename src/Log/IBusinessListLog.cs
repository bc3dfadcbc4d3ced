/*
 * Business log over a string list: Init takes a list, LogList exposes one, and Append or
 * AppendFormat add messages.
 */
namespace SCM.WMS7.Service.Log;

/// <summary>
/// 业务日志
/// </summary>
public interface IBusinessListLog
{
    /// <summary>
    /// 日志列表
    /// </summary>
    List<string> LogList { get; }

    void Init(List<string> logList);

    void Append(string message);

    void AppendFormat(string messageFormat, params object[] args);

}
