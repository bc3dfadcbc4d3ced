/*
 * Enumerable set of PutawayLocGroupProvider items that accepts putaway options and has a
 * parameterless Init.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    public interface IPutawayLocGroup : IEnumerable<PutawayLocGroupProvider>
    {
        void Init();

        void SetPTOptions(PutawayOptions options);
    }
}
