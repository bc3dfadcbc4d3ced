/*
 * Runs additional business processing against a processor of the generic type argument.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 增加业务处理器
    /// </summary>
    public interface IAdditionProcessor<ITaskDataProcessor>
    {
        void Exceute(ITaskDataProcessor processor);
    }
}
