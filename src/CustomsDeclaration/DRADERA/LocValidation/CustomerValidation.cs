using SCM.WMS7.Model.Exceptions.BaseException;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration.Dradera.LocValidation
{
    /// <summary>
    /// 货主校验
    /// </summary>
    public partial class CustomerValidation : LocValidation
    {
        /// <summary>
        /// Adds no rule of its own; it reuses the shared constructor.
        /// </summary>
        public CustomerValidation(CacheReceiptRelatedData receiptRelatedData, CacheLocationData locationData, CrudRepositoryBase repo) : base(receiptRelatedData, locationData, repo)
        {
        }
    }
}
