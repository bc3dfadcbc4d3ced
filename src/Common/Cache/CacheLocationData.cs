using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// Adds nothing to LocationRelatedData.
    /// </summary>
    public class CacheLocationData : LocationRelatedData
    {
        public CacheLocationData(CrudRepositoryBase repo): base(repo)
        {
        }

    }
}
