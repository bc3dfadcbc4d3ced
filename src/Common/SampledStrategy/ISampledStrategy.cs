/*
 * Takes the full list of T and returns a list of the same type.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.SampledStrategy
{
    public interface ISampledStrategy<T>
    {
        List<T> RandomFetch(List<T> allData);
    }
}
