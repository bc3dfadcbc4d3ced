/*
 * Base for the receiving-location checks. It holds the receipt cache, location cache and
 * repository that subclasses query in Validate. Init must be called first: it registers the
 * receipt and location, then runs CheckExists on the cached location with Tips._900043.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration.Dradera.LocValidation
{
    /// <summary>
    ///  收货货位校验
    /// </summary>
    public abstract class LocValidation :ILocValidation
    {
        /// <summary>
        /// Shared with every subclass. They stay empty until Init registers the receipt and
        /// location.
        /// </summary>
        protected CacheReceiptRelatedData _receiptRelatedData;
        protected CacheLocationData _locationData;
        protected CrudRepositoryBase _repo;

        /// <summary>
        /// 校验
        /// </summary>
        public abstract void Validate();

        #region 构造函数

        protected LocValidation(CacheReceiptRelatedData receiptRelatedData,
                           CacheLocationData locationData,
                           CrudRepositoryBase repo)
        {
            _receiptRelatedData = receiptRelatedData;
            _locationData = locationData;
            _repo = repo;
        }

        #endregion

        #region ILocValidation接口实现

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(string receiptId, string loc)
        {
            // Registration comes before CheckExists and before any subclass calls GetOrder or
            // GetLocation, because those calls read what was registered here.
            _receiptRelatedData.Register(receiptId);
            _locationData.Register(loc);

            _locationData.GetLocation().CheckExists(Tips._900043);
        }

        #endregion
    }
}
