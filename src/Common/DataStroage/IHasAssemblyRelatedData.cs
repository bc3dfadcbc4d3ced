/*
 * Lets an implementer receive an IAssemblyOrderRelatedData instance through SetRelatedData.
 */
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.DataStroage
{
    public interface IHasAssemblyRelatedData
    {
        void SetRelatedData(IAssemblyOrderRelatedData relatedData);
    }
}
