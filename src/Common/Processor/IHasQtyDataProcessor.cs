/*
 * Generic hook that receives items of type T, each paired with a decimal quantity.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor
{
    public interface IHasQtyDataProcessor<T>
    {
        void SetProcessData(Dictionary<T, decimal> processData);
    }
}
