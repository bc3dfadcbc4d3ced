/*
 * Estimates how many LPN loads the stock on a flat location takes up. Init stores the SKU,
 * inventory and pack-detail lists that every later Calculate call reads, so Init has to run first.
 * Calculate sums the inventory at the location per owner and SKU. It takes each SKU's footprint
 * from GetLength and GetWidth and works out how many units fit on the floor times the stacking
 * count. It then adds the quantity divided by that figure. SKUs with no master row or with a zero
 * dimension add nothing.
 */
using System;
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
    public class FlatCalculate: ICalculate
    {
        private List<sku> _skuInfo;
        private List<inv_sku_loc> _invs;
        private List<pack_detail> _packDetails;
        /// <summary>
        /// When true, dimensions come from the SKU row; when false, they come from the SKU's pack
        /// detail with the largest PACK_QTY.
        /// </summary>
        private bool _isFromSku;
        /// <summary>
        /// 计算平置库位容量
        /// </summary>
        /// <param name="locationInfo">库位信息</param>
        public  decimal Calculate(location locationInfo)
        {
            decimal maxLpnQty = decimal.Zero;
            // Keys are owner plus SKU, so the same SKU under two owners is counted separately;
            // rows at other locations are ignored, and a location with no stock returns zero.
            var invSkus = _invs.Where(n => n.LOC == locationInfo.LOC)
                .GroupBy(n => new { n.SKU_OWNER_ID, n.SKU_ID })
                .ToDictionary(n => n.Key, n => n.Sum(p => p.INV_QTY));
            decimal width = decimal.Zero;
            decimal length = decimal.Zero;
            foreach (var item in invSkus)
            {
                var skuInf = _skuInfo.FirstOrDefault(n => n.OWNER_ID == item.Key.SKU_OWNER_ID && n.SKU_ID == item.Key.SKU_ID);
                if (skuInf != null)
                {
                    width = GetWidth(skuInf);
                    length = GetLength(skuInf);
                    // A zero dimension, including one defaulted from null or from a missing pack
                    // row, makes the SKU be skipped rather than divided by.
                    if (width == decimal.Zero || length == decimal.Zero) continue;
                    //计算该商品在该货位的堆叠数=堆叠数*（货位长度\商品长度取整）*（货位宽度\商品宽度取整）
                    var stackNum = skuInf.STACK_NUM ?? 1;
                    // A null or zero STACK_NUM counts as one layer. Example: a location 120 long
                    // and 100 wide with a SKU 40 by 30 and STACK_NUM 3 gives 3 × 3 × 3 = 27.
                    // Length divides only length and width only width; no rotation is tried.
                    stackNum = stackNum == 0 ? 1 : stackNum;
                    decimal stackQty = Math.Truncate(CommonMethod.GetDecDivide(locationInfo.LENGTH, length))
                                                      * Math.Truncate(CommonMethod.GetDecDivide(locationInfo.WIDTH, width))
                                                      * stackNum;
                    //商品在该货位的上架LPN箱数=数量\（堆叠数）
                    if (stackQty != decimal.Zero)
                    {
                        // stackQty is zero whenever the SKU is longer or wider than the location
                        // (150 on a 120 location truncates to 0), and such a SKU is left out of
                        // the total.
                        maxLpnQty += CommonMethod.GetDecDivide(item.Value, stackQty, stackNum);

                    }
                }
            }
            //计算平置库位容量=货位的存储容积 存在超量存储的情况
            return maxLpnQty;
        }
        /// <summary>
        /// 从SKU获取长度，获取不到按小包装单位
        /// </summary>
        /// <param name="skuInf"></param>
        /// <returns></returns>
        private decimal GetLength(sku skuInf)
        {
            // The pack row with the largest PACK_QTY is looked up even when _isFromSku is true;
            // with no matching row the length falls back to 0, which makes Calculate skip the SKU.
            var packInf = this._packDetails.Where(n => n.PACK_ID == skuInf.PACK_ID).OrderByDescending(n => n.PACK_QTY).FirstOrDefault();
            return this._isFromSku ? skuInf.LENGTH ?? 0 : packInf?.LENGTH ?? 0;
        }
        /// <summary>
        /// 计算宽度
        /// </summary>
        /// <param name="skuInf"></param>
        /// <returns></returns>
        private decimal GetWidth(sku skuInf)
        {
            // Uses the same pack choice and source switch as GetLength, so length and width always
            // come from the same place.
            var packInf = this._packDetails.Where(n => n.PACK_ID == skuInf.PACK_ID).OrderByDescending(n => n.PACK_QTY).FirstOrDefault();
            return this._isFromSku ? skuInf.WIDTH ?? 0 : packInf?.WIDTH ?? 0;
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="skuInfo"></param>
        /// <param name="invs"></param>
        /// <param name="packDetails"></param>
        /// <param name="isFromSku"></param>
        public void Init(List<sku> skuInfo, List<inv_sku_loc> invs, List<pack_detail> packDetails, bool isFromSku)
        {
            this._skuInfo = skuInfo;
            this._invs = invs;
            this._packDetails = packDetails;
            this._isFromSku = isFromSku;
        }
    }
}
