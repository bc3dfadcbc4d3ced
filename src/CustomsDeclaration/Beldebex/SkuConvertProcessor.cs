/*
 * Maps a marketing SKU to the distinct ERP SKU ids stored in EXTEND_UDF11 of the owner's SKU
 * extension records. Init must set the owner first, since every lookup uses it; a SKU counts as
 * marketing when it maps to at least one ERP SKU.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebWork;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.Beldebex
{
    public class SkuConvertProcessor
    {
        private CacheOwnerInfo ownerInfo;
        private string ownerId;

        public SkuConvertProcessor(CacheOwnerInfo ownerInfo)
        {
            this.ownerInfo = ownerInfo;
        }

        public void Init(string ownerId)
        {
            this.ownerId = ownerId;
        }

        public bool IsMarketSku(string skuId)
        {
            return GetERPSkuIds(skuId).Any();
        }

        public List<string> GetERPSkuIds(string marketSkuId)
        {
            return ownerInfo.GetSkuExtends(ownerId, marketSkuId).Select(n => n.EXTEND_UDF11).Distinct().ToList();
        }

        /// <summary>
        /// Throws a BusinessException when the SKU has no ERP mapping.
        /// </summary>
        public void CheckHasAllocateMarketSku(string marketSkuId)
        {
            if (!IsMarketSku(marketSkuId))
            {
                throw new BusinessException(string.Format("{0}[{1}]不是营销货品".R(), "SKU_ID".R(), marketSkuId));
            }
        }
    }

}
