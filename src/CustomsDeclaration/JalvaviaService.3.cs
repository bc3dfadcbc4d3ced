/*
 * Supports stock-up picking and the occupancy of grid locations. Case-print settings are read and
 * written through the cache helper, and a print template's stored SQL text is returned as is. The
 * pick helpers check a picked quantity against the remaining stock-up (STOCKUP_QTY minus
 * PICKED_QTY), split it across stock-up rows into DTOs that carry the target LPN and optional lot
 * overrides, and record a pick detail's unit, unit count and volume band in its UDF fields. The
 * location helpers change the status of one neighbouring slot in the same LOCATION_UDF1 group when
 * a fenced SKU is put into or taken out of a location.
 */
using SCM.WMS7.DTO.CustomsDeclaration.wartss;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.BaseInfo;
using SCM.WMS7.DTO.CustomsDeclaration.cyrilia;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JalvaviaService : BaseService, IJalvaviaService
    {
        public CasePrintDto GetCasePrintInCache()
        {
            return CacheMethod.GetCasePrintInCache(_unity);
        }

        public void SaveCasePrintInCache(CasePrintDto casePrintDto)
        {
            CacheMethod.SaveCasePrintInCache(_unity, casePrintDto);
        }

        public string PrintCaseString(string id, string templateId)
        {
            // Only the template's SQL_CONTENT is returned; the template text is not run or filled
            // in here.
            var caseTemplate = _repo.GetByID<print_template>(templateId);
            var templateSql = caseTemplate.SQL_CONTENT;

            return templateSql;
        }

        /// <summary>
        /// 检查拣货量
        /// </summary>
        /// <param name="pickedQty"></param>
        private void CheckStockupQty(decimal pickedQty)
        {
            // Zero is rejected as well as negative quantities.
            if (pickedQty <= 0)
            {
                throw new BusinessException(C.R("拣货量必须大于0"));
            }
        }


        private void CheckCanStockupQty(List<shipping_stockup_detail> stockups, decimal pickedQty, ShippingStockupPickInfo pickInfo)
        {

            // The empty check comes before the sum, so a missing stock-up is reported by LPN
            // rather than as a quantity overrun.
            if (stockups.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有备货信息"), C.R("TO_LPN_ID"), pickInfo.TO_LPN_ID));
            }
            // Remaining stock-up is summed across rows: rows (STOCKUP 10, PICKED 4) and (5, 0)
            // give 11, so a pick of 12 throws.
            var totalStockupQty = stockups.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY);
            if (totalStockupQty < pickedQty)
            {
                // The LOC part of the message is added only when the pick info carries a location.
                if (string.IsNullOrEmpty(pickInfo.LOC))
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}],{2}[{3}],{4}[{5}]:拣货量超过备货量"), C.R("SKU_ID"), pickInfo.SKU_ID, C.R("TO_LPN_ID"), pickInfo.TO_LPN_ID, C.R("UOM_ID"), pickInfo.UOM_ID));
                }
                else
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}],{2}[{3}],{4}[{5}],{6}[{7}]:拣货量超过备货量"), C.R("SKU_ID"), pickInfo.SKU_ID, C.R("LOC"), pickInfo.LOC, C.R("TO_LPN_ID"), pickInfo.TO_LPN_ID, C.R("UOM_ID"), pickInfo.UOM_ID));
                }

            }
        }

        /// <summary>
        /// 是否抽检,暂时用于大包裸装备货
        /// </summary>
        /// <param name="toLpnId"></param>
        /// <returns></returns>
        public bool IsSampled(string toLpnId)
        {
            // True when at least one sampled-detail row exists for this LPN with IS_SAMPLED set to
            // "Y".
            return _repo.GetQueryableByQuery<wave_stockup_lpn_sampled_dtl>(n => n.LPN_ID == toLpnId && n.IS_SAMPLED == "Y", false).Any();

        }

        private void CheckSkuUnique(List<shipping_stockup_detail> stockups)
        {
            var skus = stockups.Select(n => n.SKU_ID).Distinct().ToArray();
            // An empty list gives zero distinct SKUs and throws as well, with an empty SKU list in
            // the message.
            if (skus.Length != 1)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]存在多个"), C.R("SKU_ID"), skus.Plain()));
            }

        }

        private void CheckStockupQty(List<shipping_stockup_detail> stockups, decimal pickedQty)
        {

            // This overload has no empty-list check: an empty list sums to 0, so any positive pick
            // throws.
            var totalStockupQty = stockups.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY);
            if (totalStockupQty < pickedQty)
            {
                throw new BusinessException($"{C.R("拣货量超过备货量")}");
            }
        }


        private List<ShippingWaveStockupDTO> GenerateStockupPickInfo(List<shipping_stockup_detail> stockups,
            string lpnId,
            decimal pickedQty,
            LotAttributeDTO lot = null)
        {
            var arr = new List<ShippingWaveStockupDTO>();
            foreach (var item in stockups)
            {
                decimal real_qty = 0;
                // The ?? binds looser than the subtraction, so a null STOCKUP_QTY or PICKED_QTY
                // makes the row's remainder 0, not a partial value.
                var stockupRemainQty = item.STOCKUP_QTY - item.PICKED_QTY ?? 0;
                // Rows are filled greedily in list order: remainders 6 and 10 with a pick of 8
                // give 6 on the first row and 2 on the second.
                if (stockupRemainQty >= pickedQty)
                {
                    real_qty = pickedQty;
                }
                else
                {
                    real_qty = stockupRemainQty;

                }
                // The mapped DTO keeps the row's fields, but its LPN and PICKED_QTY are replaced
                // with the target LPN and this row's share.
                var stockupDto = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, ShippingWaveStockupDTO>(item);
                stockupDto.LPN_ID = lpnId;
                stockupDto.PICKED_QTY = real_qty;



                // Only non-empty lot values overwrite the DTO, so blank attributes keep the values
                // mapped from the stock-up row.
                if (lot != null)
                {
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR01))
                    {
                        stockupDto.LOT_ATTR01 = lot.LOT_ATTR01;
                    }
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR02))
                    {
                        stockupDto.LOT_ATTR02 = lot.LOT_ATTR02;
                    }
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR03))
                    {
                        stockupDto.LOT_ATTR03 = lot.LOT_ATTR03;
                    }
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR04))
                    {
                        stockupDto.LOT_ATTR04 = lot.LOT_ATTR04;
                    }
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR05))
                    {
                        stockupDto.LOT_ATTR05 = lot.LOT_ATTR05;
                    }
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR06))
                    {
                        stockupDto.LOT_ATTR06 = lot.LOT_ATTR06;
                    }
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR07))
                    {
                        stockupDto.LOT_ATTR07 = lot.LOT_ATTR07;
                    }
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR08))
                    {
                        stockupDto.LOT_ATTR08 = lot.LOT_ATTR08;
                    }
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR09))
                    {
                        stockupDto.LOT_ATTR09 = lot.LOT_ATTR09;
                    }
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR10))
                    {
                        stockupDto.LOT_ATTR10 = lot.LOT_ATTR10;
                    }
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR11))
                    {
                        stockupDto.LOT_ATTR11 = lot.LOT_ATTR11;
                    }
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR12))
                    {
                        stockupDto.LOT_ATTR12 = lot.LOT_ATTR12;
                    }
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR13))
                    {
                        stockupDto.LOT_ATTR13 = lot.LOT_ATTR13;
                    }
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR14))
                    {
                        stockupDto.LOT_ATTR14 = lot.LOT_ATTR14;
                    }
                    if (!string.IsNullOrEmpty(lot.LOT_ATTR15))
                    {
                        stockupDto.LOT_ATTR15 = lot.LOT_ATTR15;
                    }
                    if (!string.IsNullOrEmpty(lot.EXTERNAL_LOT))
                    {
                        stockupDto.EXTERNAL_LOT = lot.EXTERNAL_LOT;
                    }
                    if (!string.IsNullOrEmpty(lot.SKU_PROPERTY))
                    {
                        stockupDto.SKU_PROPERTY = lot.SKU_PROPERTY;
                    }
                    if (lot.PRODUCE_DATE.HasValue)
                    {
                        stockupDto.PRODUCE_DATE = lot.PRODUCE_DATE;
                    }
                    if (lot.EXPIRE_DATE.HasValue)
                    {
                        stockupDto.EXPIRE_DATE = lot.EXPIRE_DATE;
                    }
                }

                arr.Add(stockupDto);

                // If the pick is larger than all remainders, the loop ends with the excess
                // unassigned, so callers check the total first. A row with no remainder still
                // yields a DTO with PICKED_QTY 0.
                pickedQty = pickedQty - real_qty;
                if (pickedQty == 0) break;
            }
            return arr;
        }

        private void CalculatePickDetailUomAndVol(shipping_pick_detail pickDetail, List<shipping_stockup_detail> stockups)
        {

            #region 装载方式

            int nJian = 1;
            int nSanXia = 1000;
            int nNormal = 3000;
            int nBig = 10000;

            // The pack level comes from the stock-up row that matches this detail's order and
            // line; with no match, none of the UDFs are set.
            var packLevel = stockups.Find(x => x.SHIPPING_ORDER_ID == pickDetail.SHIPPING_ORDER_ID && x.ORDER_LINE_ID == pickDetail.ORDER_LINE_ID)?.PACK_LEVEL;

            if (packLevel == null) return;

            //UDF5 包装单位 UDF6 数量 UDF7 体积段：3000以下、3000-10000、10000以上
            var packDet = CacheMethod.GetPackDetail(pickDetail.PACK_ID, packLevel, _unity);
            if (packDet != null)
            {
                // A PACK_QTY below 1 is treated as 1, so the division below never divides by zero.
                var packQty = packDet.PACK_QTY < 1 ? nJian : packDet.PACK_QTY;


                // For example, 24 allocated with a pack quantity of 12 gives 2 units of this pack
                // level.
                var skuQty = pickDetail.ALLOCATED_QTY / packQty;
                pickDetail.PICK_UDF5 = packDet.UOM_ID;
                pickDetail.PICK_UDF6 = Convert.ToString(skuQty);
                var volume = packDet.VOLUME;
                // When this level has no usable volume, it is derived from pack level "3": that
                // level's volume per piece times this level's unclamped PACK_QTY. For example,
                // volume 0.06 for 6 pieces gives 0.01, times 12 gives 0.12.
                if (packDet.VOLUME == null || packDet.VOLUME <= 0)
                {
                    var packDetSanXiang = CacheMethod.GetPackDetail(pickDetail.PACK_ID, "3", _unity);
                    // With no level-3 detail, UDF5 and UDF6 are already set but UDF7 is left
                    // unchanged.
                    if (packDetSanXiang == null) return;
                    var packQtySanxiang = packDetSanXiang.PACK_QTY < 1 ? nJian : packDetSanXiang.PACK_QTY;


                    var volumeSanxiang = packDetSanXiang.VOLUME / packQtySanxiang;
                    volume = packDet.PACK_QTY * volumeSanxiang;

                }

                // Scaled by 1000: volume 0.12 times 2 units gives 240, which falls in the "3000"
                // band. Exactly 3000 and exactly 10000 fall in the middle band. A null volume
                // makes both comparisons false, so the band falls through to "10000".
                var orderQty = volume * skuQty * nSanXia;
                if (orderQty < nNormal)
                {
                    pickDetail.PICK_UDF7 = "3000";
                }
                else if (orderQty >= nNormal && orderQty <= nBig)
                {
                    pickDetail.PICK_UDF7 = "3000-10000";
                }
                else
                {
                    pickDetail.PICK_UDF7 = "10000";

                }
            }

            #endregion 装载方式

        }

        public bool IsNeedOccupyOrFree(string ownerId, string skuId)
        {
            //必须是在组合货位管理的sku
            sku skuModel = _repo.Get<sku>(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId);
            // Only SKUs with a fence code are handled, and that code's LPN_TYPE system-code detail
            // must have SCD_UDF1 set.
            if (string.IsNullOrEmpty(skuModel.FENCE_PSC))
            {
                return false;
            }
            SysCodeSetting codeSetting = new SysCodeSetting(SysCodeSetting.LPN_TYPE, _unity);
            sys_code_detail codeDetail = codeSetting.GetDetail(skuModel.FENCE_PSC);
            if (codeDetail == null || string.IsNullOrEmpty(codeDetail.SCD_UDF1))
            {
                return false;
            }

            return true;
        }
        //格子占用释放
        public void OccupyFreeLoc(string currentLoc, string ownerId, string skuId, bool IsOccupy)
        {
            // SKUs outside fenced grid management need no status change, so the call does nothing.
            if (!IsNeedOccupyOrFree(ownerId, skuId))
            {
                return;
            }
            location locCurrent = _repo.Get<location>(p => p.LOC == currentLoc);
            // Locations without a column number take no part in the neighbour logic.
            if (string.IsNullOrEmpty(locCurrent.COLUMN))
            {
                return;
            }
            // All locations that share the current location's LOCATION_UDF1 value form one row of
            // slots.
            List<location> lstOneStage = _repo.GetByQuery<location>(p => p.LOCATION_UDF1 == locCurrent.LOCATION_UDF1);
            if (IsOccupy)
            {
                // When occupying, only the current location and available, active locations are
                // kept, so the chosen neighbour must be free. When freeing, every slot in the
                // group is a candidate.
                lstOneStage = lstOneStage.Where(p => p.LOC == locCurrent.LOC || (p.STATUS == LocationStatus.AVAILABLE.ToString() && p.IS_ACTIVE == YesOrNo.Y.ToString())).ToList();
            }

            // Slots are ordered by COLUMN parsed as an integer. A non-numeric column in the group
            // makes Convert throw.
            var lstOneStageOrder = lstOneStage.OrderBy(p => Convert.ToInt32(p.COLUMN)).ToArray();
            var locCurrentindex = Array.IndexOf(lstOneStageOrder, locCurrent);
            location locRightModel = (lstOneStageOrder.Length - 1) > locCurrentindex ? lstOneStageOrder[locCurrentindex + 1] : null;
            // When occupying, an AVAILABLE neighbour becomes OCCUPIED. When freeing, an OCCUPIED
            // neighbour becomes AVAILABLE.
            string locStatusOccupy = IsOccupy ? LocationStatus.AVAILABLE.ToString() : LocationStatus.OCCUPIED.ToString();
            string locStatusFree = IsOccupy ? LocationStatus.OCCUPIED.ToString() : LocationStatus.AVAILABLE.ToString();
            if (locRightModel != null)
            {
                // The right-hand neighbour is tried first and must hold no inventory. At most one
                // neighbour changes per call.
                var qty = _repo.GetByQuery<inv_sku_loc>(p => p.LOC == locRightModel.LOC).Sum(q => q.INV_QTY);
                if (locRightModel.STATUS == locStatusOccupy && qty <= 0)
                {
                    UpdateLocationStatus(locRightModel, locStatusFree);
                    return;
                }
            }
            // The left-hand neighbour is tried only when the right one is missing, has the wrong
            // status or still holds stock.
            location locLeftModel = (locCurrentindex > 0) ? lstOneStageOrder[locCurrentindex - 1] : null;
            if (locLeftModel != null)
            {
                var qty = _repo.GetByQuery<inv_sku_loc>(p => p.LOC == locLeftModel.LOC).Sum(q => q.INV_QTY);
                if (locLeftModel.STATUS == locStatusOccupy && qty <= 0)
                {
                    UpdateLocationStatus(locLeftModel, locStatusFree);
                    return;
                }
            }
            string strMessage = IsOccupy ? "占用" : "释放";
            // Reaching here means neither neighbour qualified, so the operation fails with the
            // location and grid in the message.
            throw new BusinessException(C.R("货位[" + locCurrent.LOC + "]格子[" + locCurrent.LOCATION_UDF1 + "]" + strMessage + "货位失败,请检查!"));
        }

        /// <summary>
        /// The neighbour location takes the new status (occupied or available); saved with the
        /// caller's unit of work.
        /// </summary>
        private void UpdateLocationStatus(location loc, string status)
        {
            // The status is set on the entity passed in and then handed to the repository update.
            loc.STATUS = status;
            _repo.Update(loc);
        }
    }
}
