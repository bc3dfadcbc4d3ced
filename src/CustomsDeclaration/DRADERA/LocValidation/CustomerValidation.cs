/*
 * Rejects a putaway location that already holds inventory belonging to any owner other than the
 * receipt's owner. It reads the receipt and location from the caches that LocValidation.Init
 * fills, so Init must run before Validate.
 */
using SCM.WMS7.Model.Exceptions.BaseException;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using SCM.WMS7.DTO.Enum;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Dradera.LocValidation
{
    /// <summary>
    /// 货主校验
    /// </summary>
    public partial class CustomerValidation : LocValidation
    {
        public CustomerValidation(CacheReceiptRelatedData receiptRelatedData, CacheLocationData locationData, CrudRepositoryBase repo) : base(receiptRelatedData, locationData, repo)
        {
        }

        /// <summary>
        /// The location may hold only the receipt owner's stock.
        /// </summary>
        public override void Validate()
        {
            string loc = _locationData.GetLocation().LOC;
            string ownerId = _receiptRelatedData.GetOrder().OWNER_ID;
            // Any inventory row at this location with a different OWNER_ID fails the check. An
            // empty location, or one holding only this owner's stock, passes.
            if (_repo.GetQueryableByQuery<vinventory>(q => q.LOC == loc && q.OWNER_ID != ownerId).Any())
            {
                // ReceivingValidation catches this exception and keeps its message for
                // GetErrorMsg.
                throw new BusinessException($"库位{loc}存在其他货主的库存,是否重新建议上架货位？");
            }
        }
    }
}
