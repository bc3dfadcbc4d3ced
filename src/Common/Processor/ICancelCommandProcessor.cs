/*
 * Declares a single parameterless Cancel method with no return value.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 无参数取消命令处理器
    /// </summary>
    public interface ICancelCommandProcessor
    {
        void Cancel();
    }

}
