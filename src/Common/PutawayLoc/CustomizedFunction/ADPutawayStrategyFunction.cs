/*
 * Picks putaway locations for received goods from the SKU barcode's B_UDF15 temperature
 * requirement, which is matched to an area's A_UDF1. ReceiptPutawayFunction passes its inputs to
 * Init and validates the requirement. It then branches: pack "VAIL" goes to bottleSkuProcess, and
 * any other pack reads an offset setting and goes to BoxSkuProcess. Box candidates come from the
 * area's zones, and bottle candidates come from the area's pick routes through location groups.
 * TryAddLoc appends a location with enough free volume to _locIds, which GetLocs returns.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Contract;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.Quant;
using SCM.WMS7.Service.Common.InvFormatCheck;
using SCM.WMS7.Service.Common.UnitConvert;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    public partial class ADPutawayStrategyFunction : ICustomizedFunction
    {
        CrudRepositoryBase _repo;
        sku _sku;
        IWmsWorkContext _unity;
        putaway_detail _putawayDetail;
        sku_barcode _skuBarcode;
        /// <summary>
        /// 偏移量（按此比例上架，取值范围(0,1]，默认1）
        /// </summary>
        decimal _offset;
        /// <summary>
        /// 成功匹配的货位
        /// </summary>
        List<string> _locIds;
        /// <summary>
        /// 上架数量
        /// </summary>
        decimal _putawayQty;//此次上架数量
        public void ReceiptPutawayFunction(IWmsWorkContext unity, sku sku, putaway_detail putawayDetail, receipt_detail_history rdhModel, decimal putawayQty, putaway_rule_detail ruleDetail = null)
        {
            Init(unity, sku, putawayDetail, putawayQty);
            // Check reads the _sku and _skuBarcode fields rather than the parameters, so it must
            // come after Init.
            Check();
            // Upper-casing makes the pack match case-insensitive. The bottle branch returns before
            // the offset is read, so _offset is not set on that path.
            if (sku.PACK_ID.ToUpper() == "VAIL")
            {
                bottleSkuProcess();
                return;
            }
            var offset = CacheSysSetting.GetSettingValue(unity, "SYS-AD-10002", null);
            decimal offsetdec;
            // Missing or unparsable values, and any value outside (0,1], fall back to 1. For
            // example, "0.8" gives 0.8, while "0" or "1.5" give 1.
            _offset = decimal.TryParse(offset, out offsetdec) ? (offsetdec <= 0 || offsetdec > 1 ? 1 : offsetdec) : 1;
            BoxSkuProcess();
        }
        /// <summary>
        /// 温控检查
        /// </summary>
        void Check()
        {
            //检查参数是否存在
            if (string.IsNullOrWhiteSpace(_skuBarcode?.B_UDF15))
            {
                throw new BusinessException(C.R("货品" + _sku.SKU_ID + "温控要求不能为空"));
            }
        }
        /// <summary>
        ///  根据温控要求（留有字段B_UDF15）获取区域ID
        /// </summary>
        /// <returns></returns>
        string GetAreaId()
        {
            // If several areas share the requirement, only the first row returned is used. If no
            // area matches, the lookup throws.
            var areaId = _repo.GetQueryableByQuery<area>(x => x.A_UDF1 == _skuBarcode.B_UDF15)
                .Select(x => x.AREA_ID).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(areaId))
            {
                throw new BusinessException(C.R("货品" + _sku.SKU_ID + "温控要求没有匹配到区域"));
            }
            return areaId;
        }
        /// <summary>
        /// 获取箱货包可用货位
        /// </summary>
        List<location> GetBoxLocations()
        {
            var areaId = GetAreaId();
            var zoneIds = _repo.GetQueryableByQuery<area_detail>(x => x.AREA_ID == areaId)
                .Select(x => x.ZONE_ID).ToList();
            //获取所有箱货位
            var allLocations = _repo.GetByQuery<location>(x => zoneIds.Contains(x.ZONE_ID) && x.LOC_USAGE_SC == "BOXLocation", true);
            if (!allLocations.Any())
            {
                throw new BusinessException(C.R("货品" + _sku.SKU_ID + ",区域" + areaId + "没有匹配到货位"));
            }
            return allLocations;
        }
        /// <summary>
        /// 加载上架货位，如果容量满足
        /// </summary>
        /// <param name="locIds"></param>
        /// <param name="locInvs"></param>
        /// <param name="allLocations"></param>
        /// <returns></returns>
        bool TryAddLoc(IEnumerable<string> locIds, List<vinventory> locInvs, List<location> allLocations)
        {
            //循环可上架货位（按逻辑货位升序）
            foreach (var item in allLocations.Where(x => locIds.Contains(x.LOC)).OrderBy(x => x.PK_LOGICAL_LOC))
            {
                //根据货位关联货位库存，统计该货位库存体积 
                var locInvSku = locInvs.Where(x => x.LOC == item.LOC).ToList();
                decimal usedVolumn = 0;
                // Each candidate location loads the SKUs it holds in its own query.
                var qhsUdf18 = locInvSku.Select(x => x.SKU_ID).Distinct().ToList();
                //查询关联货品信息
                var qhskus = _repo.GetByIDs<sku>(x => x.SKU_ID, qhsUdf18);
                //循环货位库存
                foreach (var locInv in locInvSku)
                {
                    //查询库存对应的货品
                    var qhsku = qhskus.Find(x => x.OWNER_ID == locInv.OWNER_ID && x.SKU_ID == locInv.SKU_ID);
                    // Stock whose owner and SKU pair has no loaded SKU adds no volume, so its
                    // space counts as free.
                    usedVolumn += (qhsku?.VOLUME ?? 0) * locInv.INV_QTY;
                }
                //如果（货位体积-已使用体积）*偏移量>=货品体积*上架数量，则该货位满足
                if ((item.VOLUME - usedVolumn) * _offset >= (_sku.VOLUME * _putawayQty))
                {
                    _locIds.Add(item.LOC);
                    // Only the first fitting location in logical order is recorded. _locIds is
                    // appended to here, not cleared.
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 计算货品最小的面面积（两边相乘，取最小的面积）
        /// </summary>
        /// <returns></returns>
        decimal GetSkuMinArea()
        {
            var area1 = CommonMethod.GetDecValue(_sku.LENGTH * _sku.WIDTH);
            var area2 = CommonMethod.GetDecValue(_sku.LENGTH * _sku.HEIGHT);
            var area3 = CommonMethod.GetDecValue(_sku.WIDTH * _sku.HEIGHT);
            // Example: length 4, width 3 and height 2 give faces of 12, 8 and 6, so 6 is returned.
            return Math.Min(Math.Min(area1, area2), area3);
        }
        List<string> GetRouteIds()
        {
            var areaId = GetAreaId();
            //货位路线和区域关系
            var routeIds = _repo.GetQueryableByQuery<location_pick_route>(x => x.AREA_ID == areaId)
                .Select(x => x.PICK_ROUTE_ID).ToList();
            if (!routeIds.Any())
            {
                throw new BusinessException(C.R("货位组没有设置区域" + areaId));
            }
            return routeIds;
        }
        List<location> GetBottleLocations(List<string> routeIds)
        {
            //根据以上查询出关联的货位
            var locations = _repo.GetByIDs<location>(x => x.LOC_GROUP, routeIds);
            if (!locations.Any())
            {
                throw new BusinessException(C.R("货位没有设置货位组" + string.Join(",", routeIds)));
            }
            return locations;
        }
        public List<string> GetLocs()
        {
            // Returns the list itself, so later additions show through it.
            return _locIds;
        }
        public void MovePutawayFunction(IWmsWorkContext unity, sku sku, inv_move_detail putawatyDetail, decimal putawayQty)
        {
            // Only receipt putaway is supported.
            throw new NotSupportedException();
        }

        public void RepPutawayFunction(IWmsWorkContext unity, sku sku, replenishment putawatyDetail, decimal putawayQty)
        {
            throw new NotSupportedException();
        }
    }
}
