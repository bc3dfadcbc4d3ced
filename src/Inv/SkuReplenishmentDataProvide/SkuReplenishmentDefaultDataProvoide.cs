/*
 * Fallback provider that reports the group "Default" with an empty location dictionary, so
 * GetInvQty returns 0 and GetLocIds returns an empty list.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.SkuReplenishmentDataProvide
{
    public class SkuReplenishmentDefaultDataProvoide : SkuReplenishmentDataProvoideBase
    {
        public SkuReplenishmentDefaultDataProvoide(CrudRepositoryBase repo, ISkuReplenishmentInvRelatedData relatedData)
            : base(repo)
        {

        }
        /// <summary>
        /// Because the base class caches this result, the empty dictionary is built once per Init.
        /// </summary>
        protected override Dictionary<string, decimal> GetLocInvs()
        {
            return new Dictionary<string, decimal>();
        }
        protected override string GetSkuGroup()
        {
            return "Default";
        }
    }
}
