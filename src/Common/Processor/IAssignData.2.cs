/*
 * Generic contract that takes a list of items as the data to process.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor
{      
    /// <summary>
    /// 分配任务数据
    /// 在实例上需要先进行内部写入数据的操作
    /// </summary>
    public interface IAssignData<T>
    {
        void SetProcessData(List<T> processData);
    }
}
