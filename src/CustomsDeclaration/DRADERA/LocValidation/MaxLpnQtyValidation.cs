/*
 * Rejects a location when the distinct LPNs already stored there, plus the incoming one, would
 * exceed the location's MAX_LPN_QTY. Init must have registered the location first.
 */
using SCM.WMS7.Model.Exceptions.BaseException;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using System;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Dradera.LocValidation
{
    /// <summary>
    /// 最大LPN数量超出检验扩展
    /// </summary>
    public class MaxLpnQtyValidation : LocValidation
    {
        public MaxLpnQtyValidation(CacheReceiptRelatedData receiptRelatedData,
                                   CacheLocationData locationData,
                                   CrudRepositoryBase repo) : base(receiptRelatedData, locationData, repo)
        {
        }

        public override void Validate()
        {
            // Counts distinct LPN_IDs in inventory at the location, so several rows on one LPN
            // count once, then adds one for the LPN being put away. For example, 3 LPNs on hand
            // gives 4.
            decimal lpnQty = _repo.GetQueryableByQuery<vinventory>(q => q.LOC == _locationData.GetLocation().LOC).Select(s => s.LPN_ID).Distinct().Count() + 1;

            // The comparison is strict, so exactly reaching MAX_LPN_QTY passes. With 4 counted and
            // MAX_LPN_QTY 3, the check fails.
            if (lpnQty > _locationData.GetLocation().MAX_LPN_QTY)
            {
                throw new BusinessException($"库位{_locationData.GetLocation().LOC}已达到最大LPN数,是否重新建议上架货位？");
            }
        }
    }
}
