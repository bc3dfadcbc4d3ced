/*
 * Declares GetMaxRate over a TData list, which returns an int, together with a read-only MaxData
 * and a parameterless RemoveMaxData.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.SampledStrategy
{
    public interface ISampledMaxRateGenerate<TData>
    {
        TData MaxData { get; }

        int GetMaxRate(List<TData> data);

        void RemoveMaxData();
    }
}
