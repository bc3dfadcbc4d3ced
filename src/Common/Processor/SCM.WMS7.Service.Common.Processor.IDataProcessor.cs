/*
 * Exceute takes a List of T and returns nothing.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor
{
    public interface IDataProcessor<T>
    {
        void Exceute(List<T> data);
    }
}
