/*
 * Declares one Exceute method taking an id string.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 流程处理器
    /// </summary>
    public interface IProcessor
    {
        void Exceute(string id);
    }
}
