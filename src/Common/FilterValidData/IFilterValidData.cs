/*
 * Filter comes in two forms: a non-generic IList version and, in the generic subinterface, a typed
 * List<T> version.
 */
using System.Collections.Generic;
using System.Collections;

namespace SCM.WMS7.Service.Common.FilterValidData
{
    public interface IFilterValidData
    {
        IList Filter(IList allData);
    }

    public interface IFilterValidData<T> : IFilterValidData
    {
        List<T> Filter(List<T> allData);
    }    
}
