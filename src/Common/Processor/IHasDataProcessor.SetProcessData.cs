/*
 * Generic contract that receives a list of T as the processing data.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor
{      
    /// <summary>
    /// 任务数据
    /// </summary>
    public interface IHasDataProcessor<T>
    {
        void SetProcessData(List<T> processData);
    }
}
