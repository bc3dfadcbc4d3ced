/*
 * Generic sampling strategy: RandomFetch takes all items and returns a list.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.SampledStrategy
{
    public interface ISampledStrategy<T>
    {
        List<T> RandomFetch(List<T> allData);
    }
}
