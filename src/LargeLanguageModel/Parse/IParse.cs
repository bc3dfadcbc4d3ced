namespace SCM.WMS7.Service.LargeLanguageModel.Parse;

/// <summary>
/// 解析大模型返回的内容
/// </summary>
public interface IParse
{
    /// <summary>
    /// 解析方法
    /// </summary>
    /// <param name="useMsg">用户传入信息</param>
    /// <param name="content">大模型返回的信息</param>
    /// <returns></returns>
    object Parse(string useMsg, string content);
}
