/*
 * Checks whether warehouse stock covers the open quantity of each line of the given shipping
 * orders and reports one SyncResult per order or line. CheckInvExecuteAllocate loads the order
 * headers, lines, BOM components and SIESH barcodes, then calls BuildSkuInvenrory.
 * BuildSkuInvenrory resolves each line's allocation rule and fills the shared _dicSkuVinvenrory
 * field with the available quantity for that line. The check then reads that dictionary line by
 * line, lowering an entry when stock suffices and zeroing it on a shortfall. Lines with LOT_ATTR01
 * (kit components) are checked before plain lines within each order.
 */
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Outbound;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.MasterData;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework.WebApp;
using Quantum.Framework;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Outbound;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using Microsoft.EntityFrameworkCore;
using Dapper;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {

        /// <summary>
        /// Returns results in order-id order. A missing header or an order without lines gives one
        /// "N" row with DATA_ID set to the order id. Otherwise each line gives one row keyed by the
        /// external order id when present. Per-line failures are caught and reported as "N" rows,
        /// while failures in loading or in BuildSkuInvenrory propagate to the caller.
        /// </summary>
        public List<SyncResult> CheckInvExecuteAllocate(List<string> orderIds, WHConfigQueryDTO wh = null)
        {
            #region 配置


            string apiName = "CheckInvExecuteAllocate";
            //返回值
            List<SyncResult> retList = new List<SyncResult>();

            v_shipping_detail_list currentDetail;


            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            var repo = unity.Resolve<CrudRepositoryBase>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Headers and lines are both filtered by the same order-id list. An id with no header
            // is reported later rather than dropped.
            var list = repo.GetByQuery<v_shipping_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);

            var detailList = repo.GetByQuery<v_shipping_detail_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);

            string owenrId_SIESH = "SIESH";
            // Collects both the SKU ids of SIESH lines and their LOT_ATTR01 values, because the
            // shortfall branches look up barcodes by LOT_ATTR01 for kit lines and by SKU_ID for
            // plain lines.
            var skuIds_SIESH = detailList.Where(n => n.SKU_OWNER_ID == owenrId_SIESH).Select(n => n.SKU_ID)
                .Concat(detailList.Where(n => n.SKU_OWNER_ID == owenrId_SIESH && !string.IsNullOrEmpty(n.LOT_ATTR01)).Select(n => n.LOT_ATTR01)).Distinct().ToList();

            var skubarcodeList_SIESH = repo.GetByQuery<sku_barcode>(n => skuIds_SIESH.Contains(n.SKU_ID) && n.OWNER_ID == owenrId_SIESH, true, false);

            // Only lines whose LOT_ATTR02 is "ok" contribute BOM ids, built as owner + "_" +
            // LOT_ATTR01. For example, owner A with LOT_ATTR01 K1 gives "A_K1". A kit line without
            // "ok" therefore finds no bom_detail below and is reported as "设置有误".
            var bomIds = detailList.Where(n => !string.IsNullOrEmpty(n.LOT_ATTR01) && n.LOT_ATTR02 == "ok").Select(n => n.SKU_OWNER_ID + "_" + n.LOT_ATTR01).Distinct().ToList();
            var bomDetailList = repo.GetByQuery<bom_detail>(n => bomIds.Contains(n.BOM_ID), true, false);
            v_shipping_list orderOne;
            List<v_shipping_detail_list> orderDetails;
            bom_detail bomDetail;
            //库存占用

            decimal dec_qty;
            // These two are declared outside the loops, so the catch blocks report whatever values
            // were last assigned, which may come from an earlier line if the failure happened
            // before they were set.
            decimal dec_qty_inv;
            dec_qty = 0;
            dec_qty_inv = 0;

            string code = string.Empty;
            string skuId = string.Empty;
            try
            {
                LogEx.LogInfo(apiName + ",订单" + string.Join(",", orderIds) + ",检查库存");

                // Must run before the loops, since it recreates _dicSkuVinvenrory with an entry
                // per line. The loops index that dictionary with the same line instances.
                BuildSkuInvenrory(list, detailList, unity);

                LogEx.LogInfo(apiName + ",库存查询结果[" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(_dicSkuVinvenrory, false) + "]");

                foreach (var orderId in orderIds)
                {
                    orderOne = list.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId);
                    if (orderOne == null)
                    {
                        retList.Add(new SyncResult
                        {
                            DATA_ID = orderId,
                            IS_OK = "N",
                            ERROR_MSG = "订单不存在",
                        });
                        continue;
                    }
                    orderDetails = detailList.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList();
                    if (!orderDetails.Any())
                    {
                        retList.Add(new SyncResult
                        {
                            DATA_ID = orderId,
                            IS_OK = "N",
                            ERROR_MSG = "订单明细不存在",
                        });
                        continue;
                    }
                    // Falls back to the internal order id when the external one is null or empty.
                    code = string.IsNullOrEmpty(orderOne.EXTERNAL_ORDER_ID) ? orderOne.SHIPPING_ORDER_ID : orderOne.EXTERNAL_ORDER_ID;

                    LogEx.LogInfo(apiName + ",订单[" + orderId + "]");
                    string bomId = string.Empty;
                    //先验证有批次属性的 也就是唯一码
                    foreach (var detail in orderDetails.Where(n => !string.IsNullOrEmpty(n.LOT_ATTR01)).ToList())
                    {
                        currentDetail = detail;
                        // Must use the same owner + "_" + LOT_ATTR01 format as the bomIds query,
                        // otherwise no component matches.
                        bomId = currentDetail.SKU_OWNER_ID + "_" + currentDetail.LOT_ATTR01;
                        bomDetail = bomDetailList.FirstOrDefault(n => n.BOM_ID == bomId && n.COMPONENT_SKU_ID == currentDetail.SKU_ID);

                        // A kit line with no matching BOM component row yields an "N" row with the
                        // kit id (LOT_ATTR01) as line id and skips the stock check for that line.
                        if (bomDetail == null)
                        {
                            retList.Add(new SyncResult
                            {
                                DATA_ID = code,
                                DATA_LINE_ID = currentDetail.LOT_ATTR01,
                                IS_OK = "N",
                                ERROR_MSG_CODE = "套装头",
                                ERROR_MSG = "设置有误",
                            });
                            continue;
                        }

                        skuId = detail.SKU_ID;
                        try
                        {
                            // Open quantity of the line, derived by GetDecReduce from ordered,
                            // allocated, picked and shipped quantities.
                            dec_qty = CommonMethod.GetDecReduce(currentDetail.ORDER_QTY, currentDetail.ALLOCATED_QTY, currentDetail.PICKED_QTY, currentDetail.SHIPPED_QTY);

                            // Throws if BuildSkuInvenrory added no entry for this line (an empty
                            // rule-SQL dictionary adds none); the catch below then turns that into
                            // an "N" row.
                            dec_qty_inv = _dicSkuVinvenrory[currentDetail ];
                            LogEx.LogInfo(string.Format("{0},套装[{1}],子件[{2}],分配数量{3},库存数量{4}", apiName, skuId, currentDetail.SKU_ID, dec_qty, dec_qty_inv));
                            //先扣除库存
                            if (dec_qty_inv >= dec_qty)
                            {
                                // The entry is lowered only when stock covers the full open
                                // quantity, so a later read of the same key sees the remainder.
                                _dicSkuVinvenrory[currentDetail ] = CommonMethod.GetDecReduce(dec_qty_inv, dec_qty);
                            }

                            // On a shortfall, e.g. 8 needed with 5 available, the entry is zeroed
                            // and the thrown BusinessException is caught just below, producing an
                            // "N" row rather than aborting the order.
                            if (dec_qty_inv < dec_qty)
                            {
                                // Owner test uses the order header's owner, while the barcode list
                                // was filtered by line owner. The reported line id switches to the
                                // barcode's B_UDF1 only when one is found and non-empty.
                                if (orderOne.SKU_OWNER_ID == owenrId_SIESH)
                                {
                                    var one2_barcode = skubarcodeList_SIESH.FirstOrDefault(n => n.OWNER_ID == owenrId_SIESH && n.SKU_ID == currentDetail.LOT_ATTR01);
                                    if (one2_barcode != null && !string.IsNullOrEmpty(one2_barcode.B_UDF1))
                                    {
                                        skuId = one2_barcode.B_UDF1;
                                    }
                                }

                                _dicSkuVinvenrory[currentDetail] = 0;
                                throw new BusinessException("库存不足");
                            }
                            retList.Add(new SyncResult
                            {
                                DATA_ID = code,
                                DATA_LINE_ID = skuId,
                                IS_OK = "Y",
                            });
                        }
                        catch (Exception )
                        {
                            // The message is the shortfall from GetDecReduce(needed, available)
                            // passed through GetDecDivide with the component's BOM_QTY, expressing
                            // the gap per kit. bomDetail is non-null here because null was handled
                            // before the try.
                            retList.Add(new SyncResult
                            {
                                DATA_ID = code,
                                DATA_LINE_ID = skuId,
                                IS_OK = "N",
                                ERROR_MSG_CODE = "套装头",
                                ERROR_MSG = CommonMethod.GetDecDivide(CommonMethod.GetDecReduce(dec_qty, dec_qty_inv), bomDetail.BOM_QTY).ToString(),
                            });
                        }
                    }
                    // Plain lines without LOT_ATTR01 need no BOM record, and their error message
                    // is the raw shortfall without division.
                    foreach (var detail in orderDetails.Where(n => string.IsNullOrEmpty(n.LOT_ATTR01)).ToList())
                    {
                        skuId = detail.SKU_ID;
                        try
                        {
                            dec_qty = CommonMethod.GetDecReduce(detail.ORDER_QTY, detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY);

                            dec_qty_inv = _dicSkuVinvenrory[detail  ];
                            LogEx.LogInfo(string.Format("{0},货品[{1}],分配数量{2},库存数量{3}", apiName, skuId, dec_qty, dec_qty_inv));
                            //先扣除库存
                            if (dec_qty_inv >= dec_qty)
                            {
                                _dicSkuVinvenrory[detail ] = CommonMethod.GetDecReduce(dec_qty_inv, dec_qty);
                            }
                            if (dec_qty_inv < dec_qty)
                            {
                                if (orderOne.SKU_OWNER_ID == owenrId_SIESH)
                                {
                                    // For plain lines the barcode is matched on the line's own
                                    // SKU_ID instead of LOT_ATTR01.
                                    var one2_barcode = skubarcodeList_SIESH.FirstOrDefault(n => n.OWNER_ID == owenrId_SIESH && n.SKU_ID == detail.SKU_ID);
                                    if (one2_barcode != null && !string.IsNullOrEmpty(one2_barcode.B_UDF1))
                                    {
                                        skuId = one2_barcode.B_UDF1;
                                    }
                                }

                                _dicSkuVinvenrory[detail ] = 0;
                                throw new BusinessException("库存不足");
                            }
                            retList.Add(new SyncResult
                            {
                                DATA_ID = code,
                                DATA_LINE_ID = skuId,
                                IS_OK = "Y",
                            });
                        }
                        catch (Exception )
                        {
                            // ERROR_MSG_CODE "货品" distinguishes plain-line failures from kit
                            // failures marked "套装头".
                            retList.Add(new SyncResult
                            {
                                DATA_ID = code,
                                DATA_LINE_ID = skuId,
                                ERROR_MSG_CODE = "货品",
                                IS_OK = "N",
                                ERROR_MSG = CommonMethod.GetDecReduce(dec_qty, dec_qty_inv).ToString(),
                            });
                        }
                    }
                }
            }
            catch (Exception)
            {

                // Rethrows unchanged with its stack, so header/line loading and BuildSkuInvenrory
                // errors reach the caller.
                throw;
            }
            return retList;
            #endregion
        }

#region 库存parpare
        /// <summary>
        /// Replaces _dicSkuVinvenrory with available stock per order line. The rule for each line
        /// comes from the line itself, else the owner's SKU rule, else the owner.
        /// PublicAllocateFunc turns that rule into SQL per rule detail, and the AVAILABLE_QTY
        /// returned by those queries is summed. Any failure on any line aborts the whole build.
        /// </summary>
        void BuildSkuInvenrory(List<v_shipping_list> orders, List<v_shipping_detail_list> orderDetails, IWmsWorkContext unity)
        {
            string apiName = "CheckInvExecuteAllocate-BuildSkuInvenrory";
            // A fresh dictionary on each call, so results from a previous check never leak into
            // this one.
            _dicSkuVinvenrory = new Dictionary<v_shipping_detail_list, decimal>();

            var repo = unity.Resolve<CrudRepositoryBase>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var surgeryCommonService = unity.Resolve<OutboundCommonMethod>();
            var function = unity.Resolve<OutboundFunction>();

            // The logged-in user id is passed to PublicAllocateFunc, so a login session is
            // required.
            var currentUserId = UserContext.GetLoginUser().UserID;
            string ruleCode;
            decimal qty;
            decimal inventoryQty;
            Dictionary<allocate_rule_detail, string> toExecuteSqlDic;


            var ownerIds = orders.Select(n => n.SKU_OWNER_ID).Distinct();
            var skuIds = orderDetails.Select(n => n.SKU_ID).Distinct();
            // Owners and SKU rules are fetched once for all lines, then matched in memory per
            // line.
            var ownerList = repo.GetByQuery<owner>(n => ownerIds.Contains(n.OWNER_ID), true, false);
            var skuRuleList = repo.GetByQuery<sku_rule>(n => skuIds.Contains(n.SKU_ID), true, false);
            foreach (var detail in orderDetails)
            {
                ruleCode = detail.ALLOCATE_RULE_ID;
                try
                {
                    // A line with WARNING_STATUS 30 stops the build with a localized message
                    // containing the SKU id.
                    if (detail.WARNING_STATUS == 30)
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_000159"), detail.SKU_ID));
                    }

                    qty = CommonMethod.GetDecReduce(detail.ORDER_QTY, detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY);
                    //有设置规则 有范围sku
                    #region 规则
                    if (string.IsNullOrEmpty(ruleCode))
                    {
                        // The SKU-level rule must match both owner and SKU. Only when it is
                        // missing or has an empty rule id does the owner's rule apply, and if both
                        // are absent ruleCode stays empty.
                        var skuRuleOne = skuRuleList.FirstOrDefault(n => n.OWNER_ID == detail.SKU_OWNER_ID && n.SKU_ID == detail.SKU_ID);
                        if (skuRuleOne != null && !string.IsNullOrEmpty(skuRuleOne.ALLOCATE_RULE_ID))
                        {
                            ruleCode = skuRuleOne.ALLOCATE_RULE_ID;
                        }
                        else
                        {
                            var ownerOne = ownerList.FirstOrDefault(n => n.OWNER_ID == detail.SKU_OWNER_ID);
                            if (ownerOne != null && !string.IsNullOrEmpty(ownerOne.ALLOCATE_RULE_ID))
                            {
                                ruleCode = ownerOne.ALLOCATE_RULE_ID;
                            }
                        }
                    }
                    LogEx.LogInfo(string.Format("{0},货品{1},分配规则【{2}】,待分配数量【{3}】", apiName, detail.SKU_ID, ruleCode, qty));

                    // The returned object is cast with as, so a result of another type is treated
                    // like null and records zero stock.
                    toExecuteSqlDic = surgeryCommonService.PublicAllocateFunc(ruleCode, detail, qty, unity, unitOfWork, currentUserId,
                        null, "", string.Empty, "Allocate", null, null, null) as Dictionary<allocate_rule_detail, string>;
                    if (toExecuteSqlDic != null)
                    {
                        foreach (var dicItem in toExecuteSqlDic)
                        {
                            // Each value is executed as a query against the context; null
                            // AVAILABLE_QTY counts as 0.
                            inventoryQty = CommonMethod.GetDataObjectList<vinventory>(unitOfWork.DataContext, dicItem.Value).Sum(n => n.AVAILABLE_QTY ?? 0);

                            LogEx.LogInfo(string.Format("{0},货品【{1}】,分配sql【{2}】,库存可用量【{3}】", apiName, detail.SKU_ID, dicItem.Value, inventoryQty));

                            // Quantities from all rule details are added into one entry per line.
                            // For example, two rule queries returning 10 and 4 give 14.
                            if (!_dicSkuVinvenrory.ContainsKey(detail))
                            {
                                _dicSkuVinvenrory.Add(detail, inventoryQty);
                            }
                            else
                            {
                                _dicSkuVinvenrory[detail ] += inventoryQty;
                            }
                        }
                    }
                    else
                    {
                        // No rule SQL means no stock, recorded as 0 so the check reports a
                        // shortfall instead of failing the lookup.
                        if (!_dicSkuVinvenrory.ContainsKey(detail))
                        {
                            _dicSkuVinvenrory.Add(detail, 0);
                        }
                    }
                    #endregion
                }
                catch (Exception cr)
                {
                    // Rewraps every error as a BusinessException keeping only the message, so the
                    // caller sees a business error whatever the original type.
                    throw new BusinessException(cr.Message);
                }
            }
        }
        #endregion
    }
}
