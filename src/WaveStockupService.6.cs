/*
 * Decides, for one wave, which pick locations have dropped to or below their minimum stock, and
 * hands sized replenishment lines for them to the inventory service. ExcReplenishment loads the
 * wave's orders and constraint rules, narrows the SKU replenishment lines to the locations
 * FilterPicLocation returns, and adds zero-quantity placeholder rows for locations with no
 * inventory. It then compares available minus stocked-up quantity with each line's minimum.
 * Qualifying lines are sized through _invfunction.GetRepQtySerachResStockup, numbered, filtered to
 * positive task quantities and passed together to _invInfService.ReplenishmentDisposeInv.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Basic;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        #region 触发交易补货
        /// <summary>
        /// 触发交易补货
        /// </summary>
        /// <param name="wavetemp"></param>
        /// <param name="waveId"></param>
        /// <param name="skurepList"></param>
        /// <param name="pickLocList"></param>
        /// <param name="ownerids"></param>
        /// <param name="skuids"></param>
        public void ExcReplenishment(wave_template wavetemp,string waveId, List<sku_replenishment> skurepList, List<string> pickLocList, List<string> ownerids, List<string> skuids)
        {
            // Returns without work unless the template's IS_REPLENISHMENT is exactly "Y"; wavetemp
            // is dereferenced here, so it must not be null even though it is null-checked later.
            if (string.IsNullOrEmpty(wavetemp.IS_REPLENISHMENT) || wavetemp.IS_REPLENISHMENT != "Y")
                return;
            // syncResult is written only in the catch block; disposeList gathers the preview lines
            // that reach the final inventory call.
            List<SyncResult> syncResult = new List<SyncResult>();
            List<ReplenishmentPreViewDTO> disposeList = new List<ReplenishmentPreViewDTO>();
            try
            {
                // A null or empty pick location list ends the call before any query runs, because
                // every inventory and stock-up lookup below is restricted to these locations.
                if ((pickLocList == null) || (pickLocList.Count < 1))
                    return;
                // The shipping order IDs from the wave's detail rows are used both to load the
                // order lines and later to limit the stocked-up quantity counted from other
                // locations.
                List<wave_detail> waveDetail = _repo.GetByQuery<wave_detail>(s => s.WAVE_ID == waveId, true, false);
                //获取 waveid 相关联的相关是的出库订单
                List<string> orderids = waveDetail.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                //获取订单列表
                List<v_shipping_detail_list> shipping = _repo.GetByQuery<v_shipping_detail_list>(q => orderids.Contains(q.SHIPPING_ORDER_ID), true, false);
                //约束ID
                List<string> constrainids = skurepList.Select(s => s.CONSTRAINT_ID).Distinct().ToList();
                //约束存储类型库位关系
                List<constraints_detail> constraintDetailList = new List<constraints_detail>();
                // When the replenishment lines carry no constraint IDs, the query is skipped and
                // FilterPicLocation gets an empty constraint list.
                if (constrainids != null && constrainids.Count > 0)
                {
                    constraintDetailList = _repo.GetByQuery<constraints_detail>(q => constrainids.Contains(q.CONSTRAINT_ID), true, false);
                }
                //过滤出有需补货的拣货位
                List<string> picLocList = FilterPicLocation(shipping, constraintDetailList, skurepList);
                // If FilterPicLocation returns nothing, skurepList keeps every line instead of
                // being emptied.
                if (picLocList != null && picLocList.Count > 0)
                {
                    //再次将统计sku仓库模板行数据
                    skurepList = skurepList.Where(s => picLocList.Contains(s.LOC)).ToList();
                }

                // The map is keyed by owner ID with SKU owner IDs as values; its distinct values
                // select the sku rows that supply names and pack IDs.
                Dictionary<string, string> skuOwnerMap = CommonMethod.GetSkuOwnerMap(ownerids, _unity);
                List<string> skuOwnerIds = skuOwnerMap.Values.Distinct().ToList();
                List<sku> skuList = _repo.GetByQuery<sku>(s => skuOwnerIds.Contains(s.OWNER_ID) && skuids.Contains(s.SKU_ID), true, false);

                // Without a replenishment template ID no preview lines are built and nothing is
                // disposed.
                if (wavetemp != null && !string.IsNullOrEmpty(wavetemp.REPLENISHMENT_TEMPLATE_ID))
                {
                    replenishment_template rel = _repo.GetByID<replenishment_template>(wavetemp.REPLENISHMENT_TEMPLATE_ID);
                    List<ReplenishmentPreViewDTO> repPreList = new List<ReplenishmentPreViewDTO>();
                    // Current inventory for the given owners, SKUs and pick locations;
                    // AVAILABLE_QTY is later summed per owner, SKU and location.
                    List<vinv_lot_loc_lpn_case> invInfoList = _repo.GetByQuery<vinv_lot_loc_lpn_case>(s => ownerids.Contains(s.OWNER_ID) && skuids.Contains(s.SKU_ID) && pickLocList.Contains(s.LOC),true,false);
                    #region 补充系统中不存在的拣货位

                    // Locations named by replenishment lines but absent from inventory get a
                    // placeholder row with AVAILABLE_QTY 0, which also keeps invInfoList non-empty
                    // so the check before the main loop passes when no pick location holds stock.
                    List<string> sourceSkurepLoc = skurepList.Select(s => s.LOC).Distinct().ToList();
                    List<string> locs = invInfoList.Select(s => s.LOC).Distinct().ToList();
                    //需要补充模拟库存的
                    List<string> supplyLoc = sourceSkurepLoc.Except(locs).ToList();
                    if (supplyLoc!=null && supplyLoc.Count>0)
                    {
                        foreach (var noloc in supplyLoc)
                        {

                            // The first replenishment line for the location gives the placeholder
                            // its owner and SKU.
                            sku_replenishment repLine = (from s in skurepList where s.LOC == noloc select s).FirstOrDefault();

                            vinv_lot_loc_lpn_case invlpncase = new vinv_lot_loc_lpn_case();
                            invlpncase.OWNER_ID = repLine.OWNER_ID;
                            invlpncase.SKU_ID = repLine.SKU_ID;
                            invlpncase.LOC = noloc;
                            invlpncase.AVAILABLE_QTY =0;
                            invInfoList.Add(invlpncase);
                        }
                    }
                           
                    #endregion
                    // Quantities already stocked up at the pick locations, subtracted from
                    // inventory to get what is really left at each location.
                    List<shipping_stockup_detail> stockupList = SerStockuoDetail(ownerids, skuids, pickLocList, null, null);
                    if (invInfoList != null && invInfoList.Count > 0)
                    {
                        // Each line is checked once for every owner mapped to its SKU owner, so
                        // one line can produce several preview rows.
                        for (int j = 0; j < skurepList.Count; j++)
                        {
                            string skuOwnerId = skurepList[j].OWNER_ID;
                            List<string> owners = (from n in skuOwnerMap where n.Value == skuOwnerId select n.Key).ToList();
                            foreach (var ownerid in owners)
                            {
                                string skuid = skurepList[j].SKU_ID;
                                string _loc = skurepList[j].LOC;
                                decimal? min_qty = skurepList[j].LOC_MIN_QTY;
                                if (!string.IsNullOrEmpty(_loc))
                                {
                                    decimal? inQty = invInfoList.Where(s => s.OWNER_ID == ownerid && s.SKU_ID == skuid && s.LOC == _loc).Sum(q => q.AVAILABLE_QTY);
                                    decimal? outQty = stockupList.Where(s => s.OWNER_ID == ownerid && s.SKU_ID == skuid && s.LOC == _loc).Sum(q => q.STOCKUP_QTY);
                                    // Example: 30 in stock and 12 stocked up leaves 18; with
                                    // LOC_MIN_QTY 20 that is at or below the minimum, so a preview
                                    // row is built. A null minimum makes the comparison false and
                                    // the line is skipped.
                                    decimal? available_qty = inQty - outQty;
                                    if (available_qty <= min_qty)
                                    {
                                        sku skuInfo = (from s in skuList where s.OWNER_ID == skuOwnerId && s.SKU_ID == skuid select s).FirstOrDefault();
                                        ReplenishmentPreViewDTO repPre = new ReplenishmentPreViewDTO();
                                        repPre.WAVE_ID = waveId;
                                        repPre.OWNER_ID = ownerid;
                                        repPre.SKU_OWNER_ID = skuOwnerId;
                                        repPre.SKU_ID = skuid;
                                        repPre.SKU_NAME = skuInfo.SKU_NAME;
                                        repPre.PACK_ID = skuInfo.PACK_ID;
                                        repPre.SKU_REP_LINE_ID = skurepList[j].LINE_ID;
                                        repPre.AVAILABLE_QTY = 0;
                                        repPre.LOC_MIN_QTY = skurepList[j].LOC_MIN_QTY;
                                        repPre.LOC_MAX_QTY = skurepList[j].LOC_MAX_QTY;
                                        repPre.LOC = _loc;
                                        // Preview rows always describe a move from a storage
                                        // location to a piece-pick location.
                                        repPre.FROM_LOC_USAGE = "StorageLoc";
                                        repPre.TO_LOC_USAGE = "PieceLoc";
                                        // Priority starts at Middle and becomes High when the
                                        // stocked-up quantity is positive and at least the
                                        // remaining amount: 12 stocked up with 8 left gives High,
                                        // while 5 stocked up with 18 left stays Middle.
                                        string priority = TaskPriority.Middle;
                                        if (stockupList != null && stockupList.Count > 0)
                                        {
                                            if (outQty > 0 && outQty >= available_qty)
                                                priority = TaskPriority.High;
                                            else if (outQty > 0 && outQty < available_qty)
                                                priority = TaskPriority.Middle;
                                        }
                                        repPre.PRIPRITY = priority;
                                        repPreList.Add(repPre);
                                    }
                                }
                            }

                        }

                        //需要补充模拟量不够的
                        string wh = " AND  WAVE_DETAIL.WAVE_ID='" + (waveId ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''") + "'";
                        // wh limits the quantity search to this wave, with backslashes and single
                        // quotes doubled before they go into the SQL text; whWhere holds the extra
                        // conditions built from the replenishment template.
                        string whWhere = _invfunction.GetTemplateWhere(_unity, rel);
                        // lineindex numbers only the rows that reach disposeList, starting at 1,
                        // so the numbers have no gaps.
                        int lineindex = 1;
                        for (int i = 0; i < repPreList.Count; i++)
                        {
                            // oStockupQty totals this wave's stocked-up quantity for the same
                            // owner and SKU at other locations; it is later taken off REP_QTY when
                            // REP_TASK_QTY is set.
                            decimal? oStockupQty = stockupList.Where(s => orderids.Contains(s.SHIPPING_ORDER_ID) && s.OWNER_ID == repPreList[i].OWNER_ID && s.SKU_ID == repPreList[i].SKU_ID && s.LOC != repPreList[i].LOC).Sum(q => q.STOCKUP_QTY);
                            // Only an active replenishment line matching SKU owner, SKU and line
                            // ID is sized; any other preview row drops out here.
                            sku_replenishment repLine = skurepList.FirstOrDefault(s => s.OWNER_ID == repPreList[i].SKU_OWNER_ID && s.SKU_ID == repPreList[i].SKU_ID && s.LINE_ID == repPreList[i].SKU_REP_LINE_ID && s.IS_ACTIVE == "Y");
                            if (repLine != null)
                            {
                                // The first search runs with the final flag false and only its
                                // first result row is used.
                                ReplenishmentRenturn skurepResult = _invfunction.GetRepQtySerachResStockup(_unity, repLine, rel, repPreList[i].OWNER_ID, wh, null, whWhere, false).FirstOrDefault();
                                bool isOk = true;


                                // The first result is kept only when it exists and
                                // TO_AVAILABLE_QTY exceeds REP_TASK_QTY; otherwise the second
                                // search with the flag true is used.
                                if (skurepResult != null)
                                {
                                    decimal? surplus = skurepResult.TO_AVAILABLE_QTY - skurepResult.REP_TASK_QTY;
                                    if (surplus <= 0)
                                    {
                                        isOk = false;
                                    }
                                }
                                else
                                    isOk = false;


                                if (isOk)
                                {
                                    // The preview row is looked up again by the result's owner,
                                    // SKU and line ID, and rows whose REP_QTY is not positive are
                                    // not added.
                                    ReplenishmentPreViewDTO preLine = repPreList.FirstOrDefault(a => a.OWNER_ID == skurepResult.OWNER_ID && a.SKU_ID == skurepResult.SKU_ID && a.SKU_REP_LINE_ID == skurepResult.LINE_ID);
                                    if (preLine != null && CommonMethod.GetDecValue(skurepResult.REP_QTY) > 0)
                                    {

                                        decimal? surplus = skurepResult.TO_AVAILABLE_QTY - skurepResult.REP_TASK_QTY;
                                        if (!(surplus <= 0))
                                        {

                                            // lostStockQty totals the stocked-up quantity for this
                                            // owner and SKU across every location and order.
                                            decimal? lostStockQty = stockupList.Where(s => s.OWNER_ID == repPreList[i].OWNER_ID && s.SKU_ID == repPreList[i].SKU_ID).
                                                Sum(q => q.STOCKUP_QTY);
                                            //预拣的数据不足已配的数据量
                                            if (skurepResult.TO_AVAILABLE_QTY <= lostStockQty)
                                            {
                                                // When the source holds no more than is already
                                                // stocked up, the row shows nothing available and
                                                // the task quantity is REP_QTY reduced by
                                                // oStockupQty through GetDecReduce.
                                                preLine.AVAILABLE_QTY = 0;
                                                //补货量等于已补货量加上生成预波次时已存在的任务量
                                                preLine.REP_TASK_QTY = CommonMethod.GetDecReduce(skurepResult.REP_QTY, oStockupQty);
                                            }
                                            else
                                            {
                                                // Example: TO_AVAILABLE_QTY 50, lostStockQty 20 and
                                                // REP_QTY 10 give AVAILABLE_QTY 30 and REP_TASK_QTY
                                                // 40.
                                                preLine.AVAILABLE_QTY = CommonMethod.GetDecValue(skurepResult.TO_AVAILABLE_QTY - lostStockQty);
                                                //将量进行归位//覆盖已进行补货的量
                                                preLine.REP_TASK_QTY = CommonMethod.GetDecValue(skurepResult.REP_QTY + (skurepResult.TO_AVAILABLE_QTY - lostStockQty));
                                            }
                                            // The preview's REP_QTY takes the result's
                                            // REP_TASK_QTY, so the two fields cross over between
                                            // result and preview.
                                            preLine.REP_QTY = CommonMethod.GetDecValue(skurepResult.REP_TASK_QTY);
                                            preLine.LINE_ID = lineindex;
                                            disposeList.Add(preLine);
                                            lineindex++;
                                        }
                                    }
                                }
                                else
                                {
                                    //已触发补货量小于0的的库存直接补充
                                    List<ReplenishmentRenturn> repResult = _invfunction.GetRepQtySerachResStockup(_unity, repLine, rel, repPreList[i].OWNER_ID, wh, null, whWhere, true);
                                    // The second search's first row is used the same way, but only
                                    // when the list is non-empty.
                                    if (repResult != null && repResult.Count > 0)
                                    {
                                        ReplenishmentPreViewDTO preLine = repPreList.FirstOrDefault(a => a.OWNER_ID == repResult[0].OWNER_ID && a.SKU_ID == repResult[0].SKU_ID && a.SKU_REP_LINE_ID == repResult[0].LINE_ID);

                                        if (preLine != null && CommonMethod.GetDecValue(repResult[0].REP_QTY) > 0)
                                        {
                                            preLine.AVAILABLE_QTY = 0;
                                            // As in the exhausted case above, the task quantity is
                                            // REP_QTY reduced by oStockupQty and nothing is shown
                                            // as available.
                                            preLine.REP_TASK_QTY = CommonMethod.GetDecReduce(repResult[0].REP_QTY, oStockupQty);
                                            preLine.REP_QTY = CommonMethod.GetDecValue(repResult[0].REP_TASK_QTY);
                                            preLine.LINE_ID = lineindex;
                                            disposeList.Add(preLine);
                                            lineindex++;
                                        }

                                    }
                                }
                            }
                        }
                    }
                    // Rows whose REP_TASK_QTY is null, zero or negative are dropped, with null
                    // treated as 0.
                    disposeList = disposeList.Where(s => (s.REP_TASK_QTY ?? 0) > 0).ToList();
                    if (disposeList.Count > 0)
                    {
                        // All remaining lines go to the inventory service in one call, together
                        // with the template, the shared unity object and the unit of work.
                        _invInfService.ReplenishmentDisposeInv(disposeList, rel, "", new List<string>(), new replenishment_log(), _unity, _unitofWork, false, null,true);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is recorded as a SyncResult and rethrown, so the caller sees that
                // replenishment did not complete.
                syncResult.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = waveId,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("Outbound_000512") + ":" + e.Message
                });
                // A bare throw keeps the original stack trace; the SyncResult list is local and is
                // not returned to the caller.
                throw;
            }
        }
        #endregion
    }
}
