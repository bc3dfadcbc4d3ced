/*
 * Receives process data as a map from item to decimal quantity.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor
{
    public interface IHasQtyDataProcessor<T>
    {
        void SetProcessData(Dictionary<T, decimal> processData);
    }
}
