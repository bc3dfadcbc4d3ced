/*
 * Add takes one T and Get returns a sequence of T; T must be a reference type.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 组合模式
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface ICompositePattern<T> where T : class
    {
        void Add(T composite);
        IEnumerable<T> Get();
    }
}
