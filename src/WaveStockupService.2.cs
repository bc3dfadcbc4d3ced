/*
 * Methods of the wave stock-up service that issue wave tasks and run automatic stock-up allocation
 * for one wave. WaveTaskIssuance sets the issue mark on the requested waves and returns one result
 * per wave. ExcWaveAutoDisStockup reads the wave's order lines and splits them by the template's
 * operation mode into a replenishment path and a pick path. It then saves the stock-up detail,
 * updates the orders and the wave, and runs follow-up passes in a fixed order. The methods share
 * _repo and _unitofWork, so updates become permanent only when Commit(true) runs, and any
 * exception is turned into an IS_OK = "N" result instead of being thrown.
 */
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Global;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EasyReport;
using Quantum.FrameWorkCore.EasyReport.X2003;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Global;
using Quantum.FrameWorkCore.Hosting;
using Quantum.FrameWorkCore.IOUtility;
using Quantum.FrameWorkCore.SearchCondition;
using Quantum.FrameWorkCore.StringUtility;
using Quantum.FrameWorkCore.SysDataConfig;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Cloud.DTO.Enum;
using SCM.Contract.ConvertValue;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.TMS7.DTO.Common;
using SCM.TMS7.DTO.Parameter;
using SCM.TMS7.DTO.Result;
using SCM.TMS7.Service.Common;
using SCM.TMS7.Service.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Identity;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Parameter;
using SCM.WMS7.DTO.VSyncTask;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BusinessCollaboration;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IServies;
using SCM.WMS7.Service.SyncTask;
using SCM.WMS7.Service.SyncTask.DTO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        /// <summary>
        /// 波次任务下发
        /// </summary>
        /// <param name="WaveIds"></param>
        public List<SyncResult> WaveTaskIssuance(List<string> WaveIds)
        {
            // Turns off automatic change detection on the shared data context; each changed wave
            // is handed to _repo.Update explicitly instead.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            List<SyncResult> syncResults = new List<SyncResult>();
            try
            {
                // A null or empty id list returns an empty result list without touching the
                // database.
                if (WaveIds != null && WaveIds.Count > 0)
                {
                    var wavemain = _repo.GetByQuery<wave>(q => WaveIds.Contains(q.WAVE_ID));
                    foreach (var li in wavemain)
                    {
                        // A wave is rejected only when its status is neither Stockup nor Allocated
                        // and its issue mark is still "N". For example, status Stockup with mark
                        // "N" is issued, and any other status with mark "T" also passes.
                        if (li.WAVE_STATUS_SC != WaveStatus.Stockup.ToString() && li.WAVE_STATUS_SC != WaveStatus.Allocated.ToString() && li.TASK_ISSUE_MARK == "N")
                        {
                            syncResults.Add(new SyncResult() { WH_ID = "", DATA_ID = li.WAVE_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("Outbound_Wave_000273") });
                            continue;
                        }
                        // "T" is the issued mark that the check above tests against "N".
                        li.TASK_ISSUE_MARK = "T";
                        AutoFillModelData<wave>(li);
                        CommonMethod.ConvertNULL(li, true);
                        _repo.Update(li);
                        // Commits once per wave, so waves already handled stay committed if a
                        // later wave throws.
                        _unitofWork.Commit(true);
                        // The success entry's DATA_ID joins every requested id, not only this
                        // wave's; issuing three waves gives up to three entries that each list all
                        // three ids.
                        syncResults.Add(new SyncResult() { DATA_ID = string.Join(",", WaveIds), IS_OK = "Y" });
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, so the list holds the entries already added plus
                // this one failure covering all ids.
                syncResults.Add(new SyncResult() { WH_ID = "", DATA_ID = string.Join(",", WaveIds), DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("Outbound_000512") + ":" + ex.Message });
            }
            return syncResults;
        }

        /// <summary>
        /// 执行波次自动分配备货 可能包含拣配一体和拣配组波 同一个波次全部优先拣配 以及 拣货播种
        /// </summary>
        /// <param name="Waveid">波次ID</param>
        /// <param name="wavetemp">波次模板</param>
        /// <param name="wh">波次指定的仓库集合</param>
        /// <returns></returns>
        public List<SyncResult> ExcWaveAutoDisStockup(string Waveid, wave_template wavetemp, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            // Read before the try block, so a failure here is not turned into a result.
            var userinfo = UserContext.GetLoginUser();
            try
            {
                // A blank wave id returns an empty list.
                if (!string.IsNullOrWhiteSpace(Waveid))
                {
                    // The wave lines supply the shipping order ids that every later step works on.
                    var shippingOrderIds = _repo.GetByQuery<wave_detail>(s => s.WAVE_ID == Waveid);
                    //获取货主、商品ID
                    List<WaveOrderStockupDetail> stockupDetails = GetDistributeStockupSku(Waveid, wavetemp, wavetemp.DISTRIBUTE_RULE_ID, shippingOrderIds);
                    // With nothing to stock up, the method returns before any order or wave status
                    // is changed.
                    if (stockupDetails == null || stockupDetails.Count < 1)
                        return syncResults;
                    var ownerids = stockupDetails.Select(s => s.OWNER_ID).Distinct().ToList();
                    //计算货主编码
                    var ownerMapDict = CommonMethod.GetSkuOwnerMap(ownerids, _unity);
                    var skuOwnerIds = ownerMapDict.Values.Distinct().ToList(); //skuOwnerIds 新的不为空的仓储货主ID
                    var skuids = stockupDetails.Select(s => s.SKU_ID).Distinct().ToList();
                    // Replenishment settings for these owners and SKUs; their locations
                    // (skulocDetails) and the rows themselves are passed on to ExcReplenishment at
                    // the end.
                    var skuReplenishmentDetails = _repo.GetByQuery<sku_replenishment>(q => skuOwnerIds.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID));
                    //获取已配置商品补货位
                    var skulocDetails = skuReplenishmentDetails.Select(s => s.LOC).Distinct().ToList();
                    var shippingOrderIdsList = shippingOrderIds.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    // An empty operation mode skips building the detail, but the order and wave
                    // updates and all follow-up passes still run.
                    if (!string.IsNullOrEmpty(wavetemp.WAVE_OPERATION_MODE))
                    {
                        // Only the exact value "Y" turns the replenishment check on.
                        bool IsCheckReplenishment = !string.IsNullOrEmpty(wavetemp.IS_CHECK_REPLENISHMENT) &&
                                                    wavetemp.IS_CHECK_REPLENISHMENT == "Y";
                        List<WaveOrderStockupDetail> pickOrders = new List<WaveOrderStockupDetail>();
                        List<WaveOrderStockupDetail> otherOrders = new List<WaveOrderStockupDetail>();
                        // The mode is trimmed and upper-cased first, so " pickAndDistribution "
                        // also matches.
                        if (wavetemp.WAVE_OPERATION_MODE.Trim().ToUpper() ==
                            "PICKANDDISTRIBUTION")
                        {
                            if (skuReplenishmentDetails != null && skuReplenishmentDetails.Count > 0)
                            {
                                //获取已配置补货商品
                                var cprkuList = skuReplenishmentDetails.Select(s => s.SKU_ID).Distinct().ToList();
                                //获取当前商品 减去 已配置商品列表
                                var cskuList = skuids.Except(cprkuList).ToList();
                                //出库分配库存 STOCKUP
                                if (cskuList != null && cskuList.Count > 0)
                                {
                                    //去除 SKU 库存是 hold状态的账
                                    var qwskuList = _repo.GetByQuery<vinventory>(s => ownerids.Contains(s.OWNER_ID) && cskuList.Contains(s.SKU_ID) && s.SKU_PROPERTY == "OK");
                                    // SKUs that have stock with property "OK". For example, with
                                    // SKUs {A,B,C} and only A set up for replenishment, cskuList
                                    // is {B,C}. If only B has OK stock, pickOrders gets B's lines,
                                    // otherOrders gets A's lines, and C's lines go to neither
                                    // list.
                                    var vskuList = qwskuList.Select(q => q.SKU_ID).Distinct().ToList();
                                    //剔除 SKU 没有库存的订单
                                    pickOrders = stockupDetails.Where(q => vskuList.Contains(q.SKU_ID)).ToList();
                                    //存放已配置补货商品的订单
                                    otherOrders = stockupDetails.Where(s => !cskuList.Contains(s.SKU_ID)).ToList();
                                    // With the check on, any SKU that has stock but no
                                    // replenishment setup stops the whole run. The message lists
                                    // every SKU without a setup, and the catch below turns it into
                                    // a failure result before anything in this method is
                                    // committed.
                                    if (vskuList != null && vskuList.Count > 0 && IsCheckReplenishment)
                                    {
                                        throw new BusinessException(C.R(string.Format(C.R("Outbound_000525"), string.Join(",", cskuList))));
                                    }
                                }
                                else
                                {
                                    // Every SKU has a replenishment setup, so all lines go to the
                                    // replenishment path and pickOrders stays empty.
                                    otherOrders.AddRange(stockupDetails);
                                }
                            }
                            else if (IsCheckReplenishment)
                            {
                                // No setup exists for any SKU and the check is on, so the run
                                // stops with every SKU listed. With the check off, both lists stay
                                // empty.
                                pickOrders.AddRange(stockupDetails);
                                throw new BusinessException(C.R(string.Format(C.R("Outbound_000525"), string.Join(",", skuids))));
                            }
                            // Every location whose usage is StorageLoc, handed to the
                            // replenishment builder.
                            var allocationIds = _repo.GetByQuery<location>(s => s.LOC_USAGE_SC == "StorageLoc").Select(s => s.LOC).Distinct().ToList();//存储库位ID
                            //保存【拣配一体-补货备货】明细
                            SavePickAndDistStockupDetail(wavetemp, shippingOrderIdsList, otherOrders, skuReplenishmentDetails, allocationIds);
                            //保存【拣配一体-拣货备货】明细
                            if (!IsCheckReplenishment && pickOrders.Count > 0)
                            {
                                //WAVE_STOCKUP_EXECUTE 拣货位拣配类型 为20 拣配一体流程同拣配组波
                                if (!string.IsNullOrEmpty(wavetemp.WAVE_STOCKUP_EXECUTE) && wavetemp.WAVE_STOCKUP_EXECUTE == "20")
                                {
                                    // The plain builder in the else branch forwards to this same
                                    // method, so both branches run the same code.
                                    SavePickThenSowStockupDetail2Lpn(wavetemp, shippingOrderIdsList, pickOrders);
                                }
                                else
                                {
                                    SavePickThenSowStockupDetail(wavetemp, shippingOrderIdsList, pickOrders);
                                }
                            }
                        }
                        else if (wavetemp.WAVE_OPERATION_MODE.Trim().ToUpper() ==
                                 "PICKTHENSOW")
                        {
                            //WAVE_STOCKUP_EXECUTE 拣货位拣配类型 为20 拣货播种流程同拣配组波
                            if (!string.IsNullOrEmpty(wavetemp.WAVE_STOCKUP_EXECUTE) && wavetemp.WAVE_STOCKUP_EXECUTE == "20")
                            {
                                // Pick-then-sow passes every stock-up line without the
                                // replenishment split; as above, both branches reach the same
                                // builder.
                                SavePickThenSowStockupDetail2Lpn(wavetemp, shippingOrderIdsList, stockupDetails);
                            }
                            else
                            {
                                SavePickThenSowStockupDetail(wavetemp, shippingOrderIdsList, stockupDetails);
                            }
                        }
                    }
                    //更新订单状态 SHIPPING_ORDER_ID 订单标识 STOCKUP_EXECUTE 备货方式 10 不需要备货 20 备货完成
                    UpdateShippOrderStatus(Waveid, shippingOrderIdsList, wh);
                    //统一保存
                    _unitofWork.Commit(true);
                    // The wave is read back after the commit, so the status update works on the
                    // stored row.
                    var waeveinfo = _repo.GetByID<wave>(Waveid);
                    UpdateWaveStatusById(Waveid, userinfo, shippingOrderIdsList, waeveinfo);
                    _unitofWork.Commit(true);
                    //二次计算 更新低频商品PICK_STOCKUP_DETAIL
                    RecalculationLowTurnoverStockupDetail(wavetemp, shippingOrderIdsList);
                    //计算大小箱 SHIPPING_ORDER_DETAIL
                    SplitStockupCaseOrPiece(wavetemp, shippingOrderIdsList);
                    //计算零散存储任务 更新零散任务
                    RecalculationStockupDetail(wavetemp, Waveid, shippingOrderIdsList);
                    // The follow-up passes run in this order: low-turnover change, case/piece
                    // split, recalculations, container pick area, then replenishment. The two
                    // passes defined below query the saved lines and commit on their own.
                    RecalculationScatteredStock(wavetemp, Waveid, shippingOrderIdsList);
                    //到池的波次整合LPN，零散存储的LPN
                    CalculateToLpnPickArea(wavetemp, shippingOrderIdsList);
                    //计算补货
                    ExcReplenishment(wavetemp, Waveid, skuReplenishmentDetails, skulocDetails, ownerids, skuids);
                    // Success is reported only after every follow-up pass has returned.
                    syncResults.Add(new SyncResult() { WH_ID = "", DATA_ID = Waveid, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = C.R("Outbound_000526") });
                }
            }
            catch (Exception ex)
            {
                // Commits made before the failure are not undone. A pass that throws after the
                // order and wave updates therefore leaves them saved while this result says "N".
                syncResults.Add(new SyncResult() { WH_ID = "", DATA_ID = Waveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("Outbound_000512") + ":" + ex.Message });
            }
            return syncResults;
        }


        /// <summary>
        /// 二次计算低周转商品: with part-all-pick on and a carton set, the orders' not yet released stock-up lines
        /// (other than PICK mode) of SKUs whose rule is air-embargoed (IS_AIR_EMBARGO = Y) become PIECE lines
        /// marked "LowTurnover" - what ShippingStockupCalculatorLowTurnoverSkuDecorator does to generated lines.
        /// </summary>
        private void RecalculationLowTurnoverStockupDetail(wave_template wavetemp, List<string> orderIds)
        {
            // Runs only when part-all-pick is "Y" and a carton id is set.
            if (wavetemp.IS_PART_ALL_PICK != FlagEnum.Y.ToString() || string.IsNullOrEmpty(wavetemp.CARTON_ID))
            {
                return;
            }
            var pickMode = EnumStockupMode.PICK.ToString();
            // Lines with release status "20" and lines in PICK mode are left alone.
            var details = _repo.GetByQuery<shipping_stockup_detail>(s => orderIds.Contains(s.SHIPPING_ORDER_ID) && s.STOCKUP_MODE != pickMode && s.RELEASE_STATUS != "20", true).ToList();
            // The group key is SKU_OWNER_ID when it is set and OWNER_ID otherwise. A line with an
            // empty SKU_OWNER_ID and owner O1 is grouped under O1, and the rules are then looked
            // up for O1.
            foreach (var g in details.GroupBy(s => !string.IsNullOrEmpty(s.SKU_OWNER_ID) ? s.SKU_OWNER_ID : s.OWNER_ID))
            {
                var skuIds = g.Select(s => s.SKU_ID).Distinct().ToList();
                // One sku_rule query per owner group.
                var embargoSkuIds = _repo.GetByQuery<sku_rule>(r => r.OWNER_ID == g.Key && skuIds.Contains(r.SKU_ID) && r.IS_AIR_EMBARGO == "Y", true).Select(r => r.SKU_ID).ToList();
                foreach (var detail in g.Where(s => embargoSkuIds.Contains(s.SKU_ID)))
                {
                    // Lines that are already PIECE are rewritten with the same value and still get
                    // the "LowTurnover" mark.
                    detail.STOCKUP_MODE = EnumStockupMode.PIECE.ToString();
                    detail.SSD_UDF1 = "LowTurnover";
                    _repo.Update(detail);
                }
            }
            // One commit for all groups; with no matching lines, nothing has been changed when it
            // runs.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 到池的波次整合LPN: with LPN split on, the orders' not yet released stock-up lines that go into one target
        /// container (TO_LPN_ID) share one PICK_AREA, the distinct usage codes (LOC_USAGE_SC) of the locations
        /// feeding that container in first-seen order - what ShippingStockupCalculateToLpnPickAreaDecorator does
        /// to generated lines.
        /// </summary>
        private void CalculateToLpnPickArea(wave_template wavetemp, List<string> orderIds)
        {
            // Only the exact value "Y" turns the pass on.
            if (wavetemp.IS_LPN_SPLIT != "Y")
            {
                return;
            }
            // Unlike the low-turnover pass, lines in every stock-up mode are included here.
            var details = _repo.GetByQuery<shipping_stockup_detail>(s => orderIds.Contains(s.SHIPPING_ORDER_ID) && s.RELEASE_STATUS != "20", true).ToList();
            var allLocs = details.Select(s => s.LOC).Distinct().ToList();
            // All needed locations are fetched in one query instead of one query per line.
            var locations = _repo.GetByQuery<location>(l => allLocs.Contains(l.LOC), true).ToList();
            // Lines with no TO_LPN_ID form a single group of their own and share one PICK_AREA.
            foreach (var containerDetail in details.GroupBy(s => s.TO_LPN_ID))
            {
                var pickAreas = new List<string>();
                foreach (var loc in containerDetail.Select(s => s.LOC).Distinct())
                {
                    var location = locations.FirstOrDefault(l => l.LOC == loc);
                    // Locations that are not found are skipped and repeated usage codes are
                    // dropped, keeping the order in which they first appear. For example, L1
                    // (PickLoc), L2 (StorageLoc) and L3 (PickLoc) give "PickLoc,StorageLoc".
                    if (location != null && !pickAreas.Contains(location.LOC_USAGE_SC))
                    {
                        pickAreas.Add(location.LOC_USAGE_SC);
                    }
                }
                // When no location of a group is found, PICK_AREA becomes an empty string.
                var pickAreaStr = string.Join(",", pickAreas);
                foreach (var stockupDetail in containerDetail)
                {
                    stockupDetail.PICK_AREA = pickAreaStr;
                    _repo.Update(stockupDetail);
                }
            }
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 保存拣选后播种备货明细: the pick-then-sow stock-up builder the tree has is SavePickThenSowStockupDetail2Lpn
        /// (WaveStockUpService.4), which holds no step of its own for the LPN, so the plain form runs it.
        /// </summary>
        private List<shipping_stockup_detail> SavePickThenSowStockupDetail(wave_template wavetemp, List<string> orderids, List<WaveOrderStockupDetail> waveOrderStockupDetailDto)
        {
            // Returns the builder's list as it is.
            return SavePickThenSowStockupDetail2Lpn(wavetemp, orderids, waveOrderStockupDetailDto);
        }
    }
}
