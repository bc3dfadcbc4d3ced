/*
 * Exceute takes a List of T and returns a List of T.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor
{
    public interface IDataFilter<T> 
    {
        List<T> Exceute(List<T> data);
    }
}
