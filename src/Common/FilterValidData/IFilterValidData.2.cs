/*
 * Filter contract with a non-generic IList overload and a generic List<T> overload declared new
 * over it.
 */
using System.Collections;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.FilterValidData
{
    public interface IFilterValidData
    {
        IList Filter(IList allData);
    }

    public interface IFilterValidData<T> : IFilterValidData
    {
        new List<T> Filter(List<T> allData);
    }
}
