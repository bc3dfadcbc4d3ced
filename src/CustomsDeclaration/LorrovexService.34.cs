/*
 * Matches reviewed packing quantities to shipping pick-list rows for outbound declaration.
 * BuildDicPickNew loads the pick rows of the current shipping order and groups them by SKU, lot
 * attribute and case. For each group of actual packing details, it then finds the pick rows with
 * the same key and spreads the reviewed total over them, newest first. A missing key or a reviewed
 * total above the picked total raises a BusinessException.
 */
using System.Xml.XPath;
using Quantum.Applications.Resources;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.Configuration;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExceptionEx.EFCoreEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.ExtMethods;
using Quantum.FrameWorkCore.Infrastructure.Serializer;
using Quantum.FrameWorkCore.Infrastructure.Serializer.SerializeProcessor;
using Quantum.FrameWorkCore.Infrastructure.Service;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Log.Model;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Logger;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 出货申报Service
    /// </summary>
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        private Dictionary<dynamic, Dictionary<v_shipping_pick_list, Decimal?>> BuildDicPickNew(Dictionary<Object, List<tally_packing_actual_detail>> dicActual)
        {
            // Pick rows are limited to the order of _packingPlan and to SKUs present in
            // _actualDetails, and rows whose IS_BIND_CONTAINER is "Y" are excluded.
            var orderId = _packingPlan.SHIPPING_ORDER_ID;
            var skuIds = _actualDetails.Select(n => n.SKU_ID).Distinct().ToList();
            var pkgNos = _actualDetails.Where(c => !string.IsNullOrEmpty(c.PKG_NO)).Select(c => c.PKG_NO).Distinct().ToList();
            var lstShip = _repo.GetByQuery<v_shipping_pick_list>(n => n.SHIPPING_ORDER_ID == orderId && skuIds.Contains(n.SKU_ID) && "Y" != n.IS_BIND_CONTAINER, true, true);
            // The case filter applies only when at least one actual detail has a PKG_NO; otherwise
            // every matching pick row is kept.
            if (pkgNos.Any())
            {
                lstShip = lstShip.Where(n => pkgNos.Contains(n.TO_CASE_ID)).ToList();
            }
            lstShip.ForEach(n =>
            {
                // LOT_ATTR06 is blanked when empty or when the owner's SKU rule is serial.
                // TO_CASE_ID is then dropped for such rows, so they group by SKU alone.
                n.LOT_ATTR06 = string.IsNullOrEmpty(n.LOT_ATTR06) || _cacheOwnerInfo.GetSkuRule(_nowShippinpOrder.OWNER_ID, n.SKU_ID).IS_SERIAL == "Y" ? "" : n.LOT_ATTR06;
                n.TO_CASE_ID = string.IsNullOrEmpty(n.LOT_ATTR06) ? "" : n.TO_CASE_ID;
            });
            // Rows are ordered newest first, which sets the allocation order below.
            var dicPick = lstShip.GroupBy(n => new pm<string, string, string>(n.SKU_ID, n.LOT_ATTR06, n.TO_CASE_ID)).ToDictionary(n => n.Key, n => n.OrderByDescending(a => a.CREATED_DATE).ToList());
            var dic1 = new Dictionary<object, Dictionary<v_shipping_pick_list, Decimal?>>();
            decimal? usableQty = default(decimal);
            string skuId = string.Empty, skuBatch = string.Empty, packageNo = string.Empty;
            foreach (var item in dicActual)
            {
                skuId = ((dynamic)item.Key).NINE_CODE;
                skuBatch = ((dynamic)item.Key).SKU_ID;
                packageNo = ((dynamic)item.Key).PKG_NO;
                // The key takes the actual group's SKU_ID, NINE_CODE and PKG_NO, in the same
                // positions as SKU_ID, LOT_ATTR06 and TO_CASE_ID in the grouping.
                var key = new pm<string, string, string>(skuBatch, skuId, packageNo);
                if (!dicPick.ContainsKey(key))
                {
                    throw new BusinessException($"{((dynamic)item.Key).SKU_ID}-{((dynamic)item.Key).NINE_CODE},{C.R("出库单据找不到该货品")}");
                }
                var lstPick = dicPick[key];
                usableQty = item.Value.Sum(n => n.REVIEW_QTY);
                var lstPicked = lstPick.Sum(n => n.PICKED_QTY);
                // This check keeps the loop below from running out of pick rows before usableQty
                // reaches zero.
                if (usableQty > lstPicked)
                {
                    throw new BusinessException($"{((dynamic)item.Key).SKU_ID}-{((dynamic)item.Key).NINE_CODE},{C.R("出库数量大于关联订单小计应出数量")}");
                }
                var dicP = new Dictionary<v_shipping_pick_list, Decimal?>();
                foreach (var n in lstPick)
                {
                    // For example, with a reviewed total of 7 and picks of 5 then 4, the first row
                    // gets 5 and the second gets 2. The loop then stops, so older rows get no
                    // entry.
                    var canQty = n.PICKED_QTY > usableQty ? usableQty : n.PICKED_QTY;
                    usableQty = usableQty - canQty;
                    dicP.Add(n, canQty);
                    if (usableQty == 0)
                    {
                        break;
                    }
                }
                // Dictionary.Add throws if an earlier actual group already produced an equal key.
                dic1.Add(key, dicP);
            }
            return dic1;
        }
    }
}
