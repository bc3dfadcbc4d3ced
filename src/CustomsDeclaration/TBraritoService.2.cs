/*
 * Builds an ordered pick list for the stock-up detail rows on the given target LPNs, optionally
 * limited to one SKU. It sums quantities per LPN, SKU and location, and also per pack when pack
 * levels are given. It then registers the owners' SKUs, SKU rules and locations in the resolved
 * caches and splits rows by whether the stock-up quantity reaches the SKU's pick bottoming
 * quantity. Each part is ordered by the location map and tie-breakers, and the reaching part is
 * returned first, with SKU names and completion flags filled in.
 */
using IService = SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Applications.DTO;
using Quantum.Framework.Model;
using Quantum.ExceptionEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using WCT = Quantum.Framework.WebApp.WorkContext;
using Enum = SCM.WMS7.DTO.Enum;
using System.ServiceModel;
using SCM.WMS7.DTO.WMS.CustomsDeclaration;
using SCM.WMS7.DTO.Common.EFBatchCreateDTO;
using System.Data;
using Newtonsoft.Json;
using Dapper;
using SCM.Contract.Cloud.DTO;
using Quantum.Framework.Model.Pattern;
using System.Net.Http;



namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TBraritoService : BaseService, IService.ITBraritoService, IAppService
    {
        private List<ShippingStockupLpnPickInfo> SearchShippingStockupLpnPickInfos(List<string> toLpnIds, List<string> packLevels, string skuId = null)
        {
            var list = new List<ShippingStockupLpnPickInfo>();

            List<ShippingStockupLpnPickInfo> bottomPicks = null;
            // With no pack levels, rows of different packs merge into one line, so pack ID, level
            // and quantity are each the minimum across the group; two rows with stock-up 5 and 3
            // on the same LPN, SKU and location give 8.
            if (packLevels == null || packLevels.Count == 0)
            {
                var query = _repo.GetQueryableByQuery<shipping_stockup_detail>(n => toLpnIds.Contains(n.TO_LPN_ID), false);
                if (!string.IsNullOrEmpty(skuId)) query = query.Where(n => n.SKU_ID == skuId);
                //按TO_LPN，SKU合并
                bottomPicks = query
                    .GroupBy(n => new { n.CUSTOMER_ID, n.TO_LPN_ID, n.OWNER_ID, n.SKU_ID, n.LOC })
                    .Select(n => new ShippingStockupLpnPickInfo
                    {
                        CUSTOMER_ID = n.Key.CUSTOMER_ID,
                        TO_LPN_ID = n.Key.TO_LPN_ID,
                        OWNER_ID = n.Key.OWNER_ID,
                        SKU_ID = n.Key.SKU_ID,
                        LOC = n.Key.LOC,
                        PACK_ID = n.Min(m => m.PACK_ID),
                        PACK_LEVEL = n.Min(m => m.PACK_LEVEL),
                        UOM_ID = n.Min(m => m.UOM_ID),
                        STOCKUP_QTY = n.Sum(m => m.STOCKUP_QTY),
                        PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                        PACK_QTY = n.Min(m => m.PACK_QTY),
                        STOCKUP_STATUS_SC = n.Min(m => m.STOCKUP_STATUS_SC),
                    })
                    .ToList();

            }
            else
            {
                // With pack levels given, only rows at those levels are read, and pack ID and
                // level join the grouping key, so each pack stays a separate line.
                var query = _repo.GetQueryableByQuery<shipping_stockup_detail>(n => toLpnIds.Contains(n.TO_LPN_ID) && packLevels.Contains(n.PACK_LEVEL), false);
                if (!string.IsNullOrEmpty(skuId)) query = query.Where(n => n.SKU_ID == skuId);
                //按TO_LPN，SKU，包装合并
                bottomPicks = query
                    .GroupBy(n => new { n.CUSTOMER_ID, n.TO_LPN_ID, n.OWNER_ID, n.SKU_ID, n.LOC, n.PACK_ID, n.PACK_LEVEL })
                    .Select(n => new ShippingStockupLpnPickInfo
                    {
                        CUSTOMER_ID = n.Key.CUSTOMER_ID,
                        TO_LPN_ID = n.Key.TO_LPN_ID,
                        OWNER_ID = n.Key.OWNER_ID,
                        SKU_ID = n.Key.SKU_ID,
                        LOC = n.Key.LOC,
                        PACK_ID = n.Key.PACK_ID,
                        PACK_LEVEL = n.Key.PACK_LEVEL,
                        UOM_ID = n.Min(m => m.UOM_ID),
                        STOCKUP_QTY = n.Sum(m => m.STOCKUP_QTY),
                        PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                        PACK_QTY = n.Min(m => m.PACK_QTY),
                        STOCKUP_STATUS_SC = n.Min(m => m.STOCKUP_STATUS_SC),
                    })
                    .ToList();

            }
            // Returns the empty list before any cache is resolved or filled.
            if (bottomPicks.Count == 0) return list;

            var ownerInfo = _unity.Resolve<Common.CacheOwnerInfo>();
            var arr = _unity.Resolve<Common.Cache.CacheLocationData>();

            //获取SKU，LOC的核心属性
            var ownerId = bottomPicks.First().OWNER_ID;
            var skuIds = bottomPicks.Select(n => n.SKU_ID).Distinct().ToArray();
            var locs = bottomPicks.Select(n => n.LOC).Distinct().ToList();
            // Rows can span owners, so SKUs and SKU rules are registered per owner before the
            // GetSkuRule and GetSku lookups below.
            foreach (var ownerGroup in bottomPicks.GroupBy(n => n.OWNER_ID))
            {
                var ownerSkuIds = ownerGroup.Select(n => n.SKU_ID).Distinct().ToArray();
                ownerInfo.AddSkus(ownerGroup.Key, ownerSkuIds);
                ownerInfo.AddSkuRules(ownerGroup.Key, ownerSkuIds);
            }
            arr.RegisterIds(locs);
            //先按拣货是否满足拣货底限合并后，再按库位编号排序
            var groups = bottomPicks.GroupBy(n => n.STOCKUP_QTY >= ownerInfo.GetSkuRule(n.OWNER_ID, n.SKU_ID).PICK_BOTTOMING_QTY.GetValueOrDefault());
            // A null bottoming quantity counts as 0, so a SKU without one always lands in the
            // first list; with bottoming 10, stock-up 12 goes first and 8 goes second.
            List<ShippingStockupLpnPickInfo> firstOrderList = null;
            List<ShippingStockupLpnPickInfo> secondOrderList = null;
            // Maps each location to its logical location number; a value that does not parse as an
            // integer becomes int.MaxValue. The Sort call receives this map together with the LOC
            // field.
            var logicalLocDicByLocs = arr.Getlocationlist(locs).ToDictionary(n => n.LOC, n => { int value = 0; return int.TryParse(n.PK_LOGICAL_LOC, out value) ? value : int.MaxValue; });

            foreach (var cmd in groups)
            {
                // After the location order, ties are broken by location code, LPN and SKU, and
                // then by larger pack quantity first.
                var cmdList = cmd.Sort("LOC", logicalLocDicByLocs).ThenBy(n => n.LOC).ThenBy(n => n.TO_LPN_ID).ThenBy(n => n.SKU_ID).ThenByDescending(n => n.PACK_QTY).ToList();
                if (cmd.Key)
                    firstOrderList = cmdList;
                else
                    secondOrderList = cmdList;
            }
            // Either list stays null when no row fell on that side of the bottoming check.
            if (firstOrderList != null)
                list.AddRange(firstOrderList);
            if (secondOrderList != null)
                list.AddRange(secondOrderList);
            foreach (var model in list)
            {
                var sku = ownerInfo.GetSku(model.OWNER_ID, model.SKU_ID, false);
                model.SKU_NAME = sku?.SKU_NAME;
                // Because the merged status is the group minimum, a line counts as completed only
                // when that lowest status is Stockup or Closed.
                model.IsCompleted = model.STOCKUP_STATUS_SC.IsIn(Enum.OrderStockupStatus.Stockup, Enum.OrderStockupStatus.Closed);
            }
            return list;
        }
    }
}
