/*
 * Takes a list of T and returns a list of T.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 数据过滤器
    /// </summary>
    public interface IDataFilter<T>
    {
        List<T> Exceute(List<T> data);
    }
}
