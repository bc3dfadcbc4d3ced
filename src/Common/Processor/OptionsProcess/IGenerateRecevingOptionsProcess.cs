/*
 * Builds a ReceiptOptions object for the given id string.
 */
namespace SCM.WMS7.Service.Common.Processor.OptionsProcess
{
    /// <summary>
    /// 参数处理
    /// </summary>
    public interface IGenerateRecevingOptionsProcess
    {
        ReceiptOptions Generate(string id);
    }
}
