/*
 * Two processor shapes over a list: one returns a resulting list, the other returns nothing.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 可退出过滤数据并执行处理
    /// </summary>
    public interface IDataProcessorAndFilter<T>
    {
        List<T> Exceute(List<T> data);
    }

    /// <summary>
    /// 数据处理器
    /// </summary>
    public interface IDataProcessor<T>
    {
        void Exceute(List<T> data);
    }
}
