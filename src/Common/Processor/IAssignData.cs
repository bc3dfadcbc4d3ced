/*
 * SetProcessData takes a List of T and returns nothing.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor
{
    public interface IAssignData<T>
    {
        void SetProcessData(List<T> processData);
    }
}
