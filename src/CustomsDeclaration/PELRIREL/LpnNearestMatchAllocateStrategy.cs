/*
 * Allocates inventory for one shipping order line from whole stock units grouped by LPN_ID.
 * Allocate reads the required quantity and queries the candidate inventory rows. It first picks a
 * single row whose quantity equals the requirement. Failing that, it takes the pooled rows without
 * an LPN, then whole LPNs from the largest total to the smallest. Each pick appends, under the
 * order id in options.AllocateInfoDic, every queried row sharing the picked LPN_ID.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Ext;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.UI.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using static SCM.WMS7.Service.Setting.AllocateRule.AllocateInvOptions;

namespace SCM.WMS7.Service.CustomsDeclaration.PELRIREL
{
    public class LpnNearestMatchAllocateStrategy : ICustomizedAllocateStrategy
    {
        /// <summary>
        /// Created on the first Allocate call and reused afterwards, so it keeps the warehouse id
        /// from that first call's work context.
        /// </summary>
        private CrudRepositoryBase crud;
        private decimal waitAllocateQty;
        private List<vinventory> lpnQtyList;
        private Model.Models.shipping_detail_udf udf;
        public bool Allocate(AllocateInvOptions options)
        {
            var wms = options.workContext.WmsWork;
            this.waitAllocateQty = options._OrderRequire;
            var shippingOrder = options.srd.Item1;
            var shippingDetail = options.srd.Item2;
            crud = crud ?? new CrudRepositoryBase(wms.wh_id, true);
            var shippingOrderId = shippingOrder.SHIPPING_ORDER_ID;
            var lineId = shippingDetail.LINE_ID;
            udf = crud.FindByID<Model.Models.shipping_detail_udf>(shippingOrderId, lineId);
            // A missing detail UDF row stops allocation with an exception before any inventory is
            // queried.
            if (udf == null) throw new NullReferenceException($"出库单：{shippingOrderId}，行：{lineId}不存在");
            // The set drops duplicates, so a configured attribute that matches one of the four
            // fixed inventory columns appears only once in the query.
            var batchAttrNamesForAll = options.InvAttrCoViS
                .Where(p => !p.IsUnHandleFailed)
                .Where(p => p.IsNeedAllocateBatchAttrValue)
                .Where(p => p.IsForAll)
                .Select(p => p.AttrName)
                .ToHashSet()
                .PI(p => p.Add(nameof(vinventory.WAREHOUSE_LOCATION)))
                .PI(p => p.Add(nameof(vinventory.INVENTORY_STATUS)))
                .PI(p => p.Add(nameof(vinventory.SERIAL_NUMBER)))
                .PI(p => p.Add(nameof(vinventory.CUST_ORDER_NUMBER)))
                .ToList();
            var allocateSql = BatchAllocateQueryHelper
                .BuildAllocateInvQueryForPELRIREL(
                    wms.wh_id,
                    options.SKU,
                    Define.INVENTORYSTATUS.BEKEPT,
                    batchAttrNamesForAll,
                    options);

            //这里需要重新排序
            lpnQtyList = crud.FindBySql<vinventory>(allocateSql);
            // The queried inventory rows, kept whole for the allocation results.
            var allInvRows = lpnQtyList.ToList();
            var noLpnObj = lpnQtyList.Where(p => SCM.WMS7.Service.Common.CommonMethod.CheckIsNull(p.LPN_ID));
            // These rows are compared with the original requirement. Once one of them is picked,
            // the remainder becomes exactly zero, so they only matter on the first pass.
            var noMoreThanAssignQtyLpnObj = lpnQtyList.Where(p => p.AVAILABLE_QTY == waitAllocateQty).ToList();
            var lpnObj = lpnQtyList.Where(p => !SCM.WMS7.Service.Common.CommonMethod.CheckIsNull(p.LPN_ID));
            // Exact-match rows leave the LPN candidates here, so the grouped LPN totals below
            // cover only the other rows.
            lpnObj = lpnObj.Except(lpnObj.Where(p => p.AVAILABLE_QTY == waitAllocateQty));
            //无lpn分组
            var noLpnGroup = noLpnObj.GroupBy(s => s.LPN_ID).Select(s => new vinventory
            {
                LPN_ID = s.Key,
                AVAILABLE_QTY = s.Sum(o => o.AVAILABLE_QTY)
            }).ToList();
            lpnObj = lpnObj.GroupBy(s => s.LPN_ID).Select(s => new vinventory
            {
                LPN_ID = s.Key,
                AVAILABLE_QTY = s.Sum(o => o.AVAILABLE_QTY)
            }).ToList();
            // No-LPN totals come first, then LPN totals largest first; for example, no-LPN 4, LPN
            // B 9 and LPN C 12 are ordered as 4, C 12, B 9.
            lpnQtyList = noLpnGroup.OrderBy(p => p.AVAILABLE_QTY).Union(lpnObj.OrderByDescending(p => p.AVAILABLE_QTY)).ToList();
            //分配
            while (waitAllocateQty > 0)
            {
                //优先分配数量等于待分配数量的库存
                var moreAllocateInv = noMoreThanAssignQtyLpnObj.FirstOrDefault();
                if (moreAllocateInv == null) moreAllocateInv = lpnQtyList.FirstOrDefault();

                if (moreAllocateInv != null)
                {
                    if (!options.AllocateInfoDic.ContainsKey(shippingOrderId))
                        options.AllocateInfoDic[shippingOrderId] = new List<InvAllocateResult>();
                    options.AllocateInfoDic[shippingOrderId].Add(new InvAllocateResult()
                    {
                        srd = options.srd,
                        InvArray = allInvRows.Where(p => p.LPN_ID == moreAllocateInv.LPN_ID).ToArray()
                    });
                    // The whole unit is subtracted, so the remainder can drop below zero: 10
                    // needed against a 12-unit LPN leaves -2, and the loop ends.
                    waitAllocateQty -= moreAllocateInv.AVAILABLE_QTY.Value;
                }
                else break;
                var dele = lpnQtyList.Where(p => moreAllocateInv.LPN_ID == p.LPN_ID).ToList();
                foreach (var del in dele)
                {
                    lpnQtyList.Remove(del);
                }

                // Taking the no-LPN pool ends allocation even when it falls short: 10 needed and 4
                // units without an LPN leaves 6 unallocated.
                if (noLpnGroup.Any(p => moreAllocateInv.LPN_ID == p.LPN_ID))
                {
                    waitAllocateQty = 0;
                }

                dele = noMoreThanAssignQtyLpnObj.Where(p => moreAllocateInv.LPN_ID == p.LPN_ID).ToList();
                foreach (var del in dele)
                {
                    noMoreThanAssignQtyLpnObj.Remove(del);
                }
            }

            // True is returned whether or not the requirement was fully covered.
            return true;
        }
    }
}
