/*
 * Generic hook that receives a list of items of type T to process.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor
{
    public interface IHasDataProcessor<T>
    {
        void SetProcessData(List<T> processData);
    }
}
