using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.LocationManage.CalculateLocationLoadFactor
{
    public partial class PalletCalculate: ICalculate
    {
        List<sku> _skuInfo;
        List<inv_sku_loc> _invs;
        List<pack_detail> _packDetails;
        private location _locationInfo;
        private bool _isFromSku;
        /// <summary>
        /// 计算托盘货位容量: the number of pallets (LPNs) the stock on the location takes, summed per
        /// owner and SKU as quantity / full-pallet quantity. A full pallet is PALLET_TI x PALLET_HI
        /// units of the SKU's pack level that carries them (the largest such PACK_QTY); SKUs without
        /// a pallet configuration add nothing, like SKUs without dimensions in FlatCalculate.
        /// </summary>
        public decimal Calculate(location locationInfo)
        {
            _locationInfo = locationInfo;
            decimal lpnQty = decimal.Zero;
            var invSkus = _invs.Where(n => n.LOC == _locationInfo.LOC)
                .GroupBy(n => new { n.SKU_OWNER_ID, n.SKU_ID })
                .ToDictionary(n => n.Key, n => n.Sum(p => p.INV_QTY));
            foreach (var item in invSkus)
            {
                var skuInf = _skuInfo.FirstOrDefault(n => n.OWNER_ID == item.Key.SKU_OWNER_ID && n.SKU_ID == item.Key.SKU_ID);
                if (skuInf == null) continue;
                var palletPack = _packDetails.Where(n => n.PACK_ID == skuInf.PACK_ID && n.PALLET_TI > 0 && n.PALLET_HI > 0)
                    .OrderByDescending(n => n.PACK_QTY).FirstOrDefault();
                if (palletPack == null) continue;
                var palletQty = (palletPack.PALLET_TI.Value * palletPack.PALLET_HI.Value * palletPack.PACK_QTY).GetValueOrDefault();
                if (palletQty == decimal.Zero) continue;
                lpnQty += CommonMethod.GetDecDivide(item.Value, palletQty);
            }
            return lpnQty;
        }

        /// <summary>
        /// Stores the data sets used by later calculations; this must be called before any
        /// calculation.
        /// </summary>
        public void Init(List<sku> skuInfo, List<inv_sku_loc> invs, List<pack_detail> packDetails, bool isFromSku)
        {
            this._skuInfo = skuInfo;
            this._invs = invs;
            this._packDetails = packDetails;
            this._isFromSku = isFromSku;
        }
    }
}
