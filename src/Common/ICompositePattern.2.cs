/*
 * Declares a composite over class-typed items, with Add and a Get that returns a sequence.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common
{
    public interface ICompositePattern<T>
        where T : class
    {
        void Add(T composite);

        IEnumerable<T> Get();
    }
}
