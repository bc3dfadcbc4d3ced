/*
 * Picks stock-up detail lines against a requested quantity and records the work through
 * allocation, pick and stockup processors. DoPick reduces each line to its unpicked remainder,
 * spreads the pick quantity over the lines in order, and loads inventory once for every owner and
 * SKU involved. It then handles one shipping order at a time, building allocation and pick details
 * for each order line. After each order it writes order totals with processor-built SQL, adds pick
 * details and operations, updates stockup status, commits, and sends a message to OMS. The private
 * helpers check that user IDs belong to the login user's TTID.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Custom;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Proxy.WebUtility;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Stepper;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static SCM.WMS7.Service.IService.IMLILYService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IMLILYService
    {
        private void DoPick(List<shipping_stockup_detail> searchStockups, WaveStockupPickSubmitDTO pick, decimal pickQty, decimal oQty = 0, bool isBorrow = false)
        {
            // The allocation and pick processors are shared by every order group, so
            // ResetDetailInfo is called at the start of each group to clear what the previous
            // order left behind.
            var outboundCommonMethod = _unity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>();
            var stockupProcessor = _unity.Resolve<StockupProcessor>();
            var allocationProcessor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.AllocationProcessor>();
            var pickProcessor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.PickProcessor>();

            // One inventory search is built per OWNER_ID and SKU_ID pair, covering all distinct
            // locations in that pair. LPN_ID and CASE_ID are taken only from the first line of the
            // group.
            List<StockupSearchInvDTO> sInvDtos = new List<StockupSearchInvDTO>();
            var invGs = searchStockups.GroupBy(g => new
            {
                g.OWNER_ID,
                g.SKU_ID
            });
            foreach (var invG in invGs)
            {
                sInvDtos.Add(new StockupSearchInvDTO
                {
                    OWNER_ID = invG.Key.OWNER_ID,
                    SKU_ID = invG.Key.SKU_ID,
                    LOC = invG.Select(s => s.LOC).Distinct().ToList(),
                    LPN_ID = invG.First().LPN_ID,
                    CASE_ID = invG.First().CASE_ID
                });
            }

            // Inventory is loaded once here and reused by GeneratePickDetailBySku for every order
            // line further down.
            List<vinventory> invs = stockupProcessor.GetInvByStockup(sInvDtos, true);

            foreach (var stockup in searchStockups)
            {
                // From here on, STOCKUP_QTY holds what is still unpicked on the line (stock-up
                // quantity reduced by the picked quantity), not the original stock-up quantity.
                stockup.STOCKUP_QTY = CommonMethod.GetDecReduce(stockup.STOCKUP_QTY, stockup.PICKED_QTY);

                if (isBorrow)
                {
                    // When borrowing, every line must still have something left to pick, or the
                    // whole call fails before anything is written.
                    if (stockup.STOCKUP_QTY <= 0)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("借用可拣货数量必须大于0"));
                    }
                }

                // Once pickQty is used up, any remaining lines are zeroed so the filter below
                // drops them. If pickQty starts at 0, every line is zeroed and the call ends with
                // the "no matching stock-up" exception.
                if (pickQty == 0 && stockup.STOCKUP_QTY > 0)
                {
                    stockup.STOCKUP_QTY = 0;
                    continue; 
                }

                // Example: remainders 5, 3 and 4 with pickQty 7. The first line keeps 5, leaving
                // pickQty 2. The second is capped to 2, leaving 0. The third is zeroed. The lines
                // picked are 5 and 2.
                if (stockup.STOCKUP_QTY > 0)
                {
                    if (pickQty >= stockup.STOCKUP_QTY)
                    {
                        pickQty = CommonMethod.GetDecReduce(pickQty, stockup.STOCKUP_QTY);
                    }
                    else
                    {
                        stockup.STOCKUP_QTY = pickQty;

                        pickQty = 0;
                    }
                }
            }
            searchStockups = searchStockups.Where(w => w.STOCKUP_QTY > 0).ToList();

            if (!searchStockups.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("没有符合条件备货信息"));
            }

            // The extra quantity oQty goes onto the last line that survived trimming. In the
            // example above with oQty 1, the lines become 5 and 3.
            if (oQty > 0)
            {
                var lastStockup = searchStockups.LastOrDefault();
                if (lastStockup != null)
                {
                    lastStockup.STOCKUP_QTY = CommonMethod.GetDecPlus(lastStockup.STOCKUP_QTY, oQty);
                }
            }

            var sGs = searchStockups.GroupBy(n => n.SHIPPING_ORDER_ID);
            // isLast becomes true on the final shipping order group. It is never reset, and
            // together with isLastOrderEle it selects the single order line that gets the excess
            // marking below.
            var isLast = false;
            foreach (var sG in sGs)
            {
                if (sG.Key == sGs.Last().Key)
                {
                    isLast = true;
                }

                // Per-order totals, passed to UpdateOrderInfo once all lines of the order have
                // been processed.
                decimal allocatedQty = 0;
                decimal pickedQty = 0;
                allocationProcessor.ResetDetailInfo();
                pickProcessor.ResetDetailInfo();

                var pPds = new List<shipping_pick_detail>();
                var updStockups = new List<shipping_stockup_detail>();

                var oGs = sG.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID });
                // isLastOrderEle is declared inside the order loop, so it only marks the last
                // order line of the current order.
                var isLastOrderEle = false;
                foreach (var oG in oGs)
                {
                    if (oG.Key.SHIPPING_ORDER_ID == oGs.Last().Key.SHIPPING_ORDER_ID && oG.Key.ORDER_LINE_ID == oGs.Last().Key.ORDER_LINE_ID)
                    {
                        isLastOrderEle = true;
                    }
                    var stks = oG.ToList();

                    // Loads the order line into the allocation processor. A missing line aborts
                    // the whole call, and earlier orders stay committed.
                    allocationProcessor.SetProcessData(oG.Key.SHIPPING_ORDER_ID, oG.Key.ORDER_LINE_ID.GetValueOrDefault(), null, true, true, true);
                    if (allocationProcessor.Detail == null)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("数据不存在或已删除"));
                    }
                    #region 生成分配明细
                    // Non-borrow picks always run. A borrow pick skips order lines whose status is
                    // already Picked or later, which contributes nothing to the totals.
                    if (!isBorrow || allocationProcessor.Detail.ORDER_STATUS_SC < SCM.WMS7.DTO.Enum.OrderStatus.Picked)
                    {
                        stockupProcessor.SetProcessData(allocationProcessor.Detail, true, true);

                        var pickDetails = stockupProcessor.GeneratePickDetailBySku(stks, invs);

                        ///需求上需要记录所有分配数量 start
                        if (!isBorrow)
                        {
                            pickDetails.ForEach(f =>
                            {
                                f.PICK_UDF6 = f.ALLOCATED_QTY.ToString();
                            });
                        }
                        else
                        {
                            pickDetails.ForEach(f =>
                            {
                                f.PICK_UDF3 = f.ALLOCATED_QTY.ToString();
                            });
                        }
                        ///需求上需要记录所有分配数量 end

                        var tempDQty = pickDetails.Sum(s => s.ALLOCATED_QTY);
                        // tempQty is the quantity still open on the order line: ORDER_QTY reduced
                        // by ALLOCATED_QTY and by the picked-but-unshipped quantity.
                        var tempQty = CommonMethod.GetDecReduce(allocationProcessor.Detail.ORDER_QTY, allocationProcessor.Detail.ALLOCATED_QTY, allocationProcessor.Detail.PICKED_QTY - allocationProcessor.Detail.SHIPPED_QTY);

                        #region 若为最后一个备货数量，则使用截减法处理

                        // Applies only on the last order line of the last order, when the
                        // generated allocation exceeds the open quantity. ALLOCATED_QTY is left
                        // unchanged. The part above the open quantity goes into PICK_UDF1, and the
                        // detail is flagged "Y" in PICK_UDF5. Example: open 6 and details 4, 4, 3.
                        // The first uses 4, leaving 2. The second gets PICK_UDF1 = 2. The third
                        // gets PICK_UDF1 = 3.
                        if (isLast && isLastOrderEle && tempDQty > tempQty)
                        {
                            var remainQty = tempQty;
                            foreach (var pickDetail in pickDetails)
                            {
                                if (remainQty > 0)
                                {
                                    if (pickDetail.ALLOCATED_QTY <= remainQty)
                                    {
                                        remainQty = CommonMethod.GetDecReduce(remainQty, pickDetail.ALLOCATED_QTY);
                                    }
                                    else
                                    {
                                        pickDetail.PICK_UDF1 = CommonMethod.GetDecReduce(pickDetail.ALLOCATED_QTY, remainQty).ToString();
                                        pickDetail.PICK_UDF6 = pickDetail.ALLOCATED_QTY.ToString();
                                        pickDetail.PICK_UDF5 = "Y";
                                        remainQty = 0;
                                    }
                                }
                                else
                                {
                                    pickDetail.PICK_UDF1 = pickDetail.ALLOCATED_QTY.ToString();
                                    pickDetail.PICK_UDF6 = pickDetail.ALLOCATED_QTY.ToString();
                                    pickDetail.PICK_UDF5 = "Y";
                                }

                            }
                        }
                        #endregion

                        // Values from the submitted pick override TO_LPN_ID and PICK_UDF4 only
                        // when they are non-empty. Otherwise the generated values stay.
                        if (pick != null)
                        {
                            foreach (var pickDetail in pickDetails)
                            {
                                if (!string.IsNullOrEmpty(pick.TO_LPN_ID))
                                {
                                    pickDetail.TO_LPN_ID = pick.TO_LPN_ID;
                                }
                                if (!string.IsNullOrEmpty(pick.PICK_UDF4))
                                {
                                    pickDetail.PICK_UDF4 = pick.PICK_UDF4;
                                }
                            }
                        }
                        // Allocation runs with status checks ignored. allocatedQty adds up what
                        // the processor actually produced, not the generated pick details.
                        allocationProcessor.IgnoreStatus();
                        allocationProcessor.ManualExceute(pickDetails);
                        allocatedQty += allocationProcessor.PickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();
                        #endregion

                        #region 生成拣货明细
                        pickProcessor.IgnoreStatus();
                        // The pick step works from the allocation processor's details with
                        // HasStockup turned off, and its results are collected in pPds for one
                        // insert per order.
                        pickProcessor.SetProcessData(allocationProcessor.Detail, null, true, true, true, false, false, false);
                        pickProcessor.HasStockup = false;
                        pickProcessor.ManualExceute(allocationProcessor.PickDetails, false, null, false);
                        pPds.AddRange(pickProcessor.PickDetails);
                        pickedQty += pickProcessor.PickDetails.Sum(s => s.PICKED_QTY).GetValueOrDefault();
                        #endregion

                        #region 备货明细
                        stockupProcessor.SetProcessData(pickProcessor.Detail, null, true, false, false, true, true, true);

                        var cmd = new List<ShippingWaveStockupDTO>();
                        // Each stock-up line is mapped with PICKED_QTY set to its trimmed
                        // STOCKUP_QTY, meaning the quantity picked in this call.
                        foreach (var stk in stks)
                        {
                            var dto = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, ShippingWaveStockupDTO>(stk);
                            dto.PICKED_QTY = stk.STOCKUP_QTY.GetValueOrDefault();
                            cmd.Add(dto);
                        }

                        stockupProcessor.SetStockup(cmd);

                        // The stockup processor is run with the total picked for this order line,
                        // and the stock-up rows it updates are gathered for the status update
                        // after the commit.
                        stockupProcessor.Exceute(pickProcessor.PickDetails.Sum(s => s.PICKED_QTY).GetValueOrDefault());
                        updStockups.AddRange(stockupProcessor.Stockups);

                        stockupProcessor.ClearInventoryCache();
                        #endregion
                    }
                }

                #region 生成分配明细
                // Order-level allocation totals are written through SQL text built by the
                // processor and run directly against the database context.
                allocationProcessor.UpdateOrderInfo(allocatedQty, 0M);
                if (!string.IsNullOrEmpty(allocationProcessor.ExecSqlStr))
                {
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(allocationProcessor.ExecSqlStr);
                }
                #endregion

                #region 生成拣货明细
                // The order pick update and its SQL run only when this order actually picked
                // something.
                if (pickedQty > 0)
                {
                    pickProcessor.UpdateOrderInfo(pickedQty);
                    if (!string.IsNullOrEmpty(pickProcessor.ExecSqlStr))
                    {
                        _unitofWork.DataContext.Database.ExecuteSqlRaw(pickProcessor.ExecSqlStr);
                    }
                }

                if (pPds.Any())
                {
                    _unitofWork.DataContext.shipping_pick_detail.AddRange(pPds);
                }

                // Allocation, pick and inventory changes for the order are committed before
                // stock-up statuses are set.
                _unitofWork.Commit(true);

                #endregion

                #region 备货明细

                if (updStockups.Any())
                {
                    updStockups.ForEach(f =>
                    {
                        // A stock-up row becomes Stockup when nothing remains beyond its picked
                        // quantity. Otherwise it becomes PartStockup.
                        f.STOCKUP_STATUS_SC = (f.STOCKUP_QTY - f.PICKED_QTY <= 0) ? SCM.WMS7.DTO.Enum.OrderStockupStatus.Stockup : SCM.WMS7.DTO.Enum.OrderStockupStatus.PartStockup;
                        f.UPDATED_DATE = DateTime.Now;
                        f.UPDATED_BY = LoginUser.UserID;
                        _repo.Update(f);
                    });
                }
                #endregion

                // Order status and operation records are committed before SendMessageToOMS, so a
                // message only goes out after its order has been saved.
                pickProcessor.UpdateOrderStatus();
                if (pickProcessor.ShppingOperations != null && pickProcessor.ShppingOperations.Any())
                {
                    _unitofWork.DataContext.shipping_operation.AddRange(pickProcessor.ShppingOperations);
                }
                _unitofWork.Commit(true);
                pickProcessor.SendMessageToOMS();
            }

            // Final commit after all order groups.
            _unitofWork.Commit(true);
        }



        #region Private Method 


        /// <summary>Records the users' performance for the work (BaseInfoService.InsertUserPerformance).</summary>
        private void InsertUserPerformance(List<RoleManage.DTO.DTOQueryUserInfo> users, string workOrderId, string externalOrderId, string ownerId, string skuId, string createMode, string workType, string operationDeviceType, decimal qty, IWmsWorkContext unity)
        {
            // Delegates to BaseInfoService, resolved from the passed work context rather than from
            // _unity.
            unity.Resolve<BaseInfoService>().InsertUserPerformance(users, workOrderId, externalOrderId, ownerId, skuId, createMode, workType, operationDeviceType, qty, unity);
        }

        private List<RoleManage.DTO.DTOQueryUserInfo> BuildUserPerformance(List<string> userIds)
        {
            List<SCM.RoleManage.DTO.DTOQueryUserInfo> userinfoList = new List<RoleManage.DTO.DTOQueryUserInfo>();
            // If the IDs cannot all be matched, a business exception is raised that contains the
            // requested IDs as JSON. A null or empty ID list passes the check and returns the
            // empty list created above.
            if (!JudgeUserIDS(userIds, ref userinfoList))
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R(@"WebApiService_000008") + JsonConvert.SerializeObject(userIds));

            return userinfoList;
        }



        /// <summary>
        /// 判断若干用户是否属于该TT
        /// </summary>
        /// <param name="userids"></param>
        /// <param name="userinfoList"></param>
        /// <returns></returns>
        private bool JudgeUserIDS(List<string> userids, ref List<SCM.RoleManage.DTO.DTOQueryUserInfo> userinfoList)
        {
            // Null or empty input returns true and leaves userinfoList as the caller passed it.
            if (userids != null && userids.Count > 0)
            {
                // Duplicates are removed so the count comparison below is fair. For ["a","a","b"],
                // two users must be found.
                userids = userids.Distinct().ToList();
                var model = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                var condition = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters()

                {
                    PageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo()
                    {
                        CurrentPage = 1,
                        IsPaging = true,
                        PageSize = 200,
                        SortDirection = "",
                        SortField = "",
                        TotalCount = 10
                    }
                };
                // The page size is raised to 99999, overriding the 200 set above, so a single page
                // holds all matching users.
                condition.PageInfo.PageSize = 99999;
                condition.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = "TTID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                    Value = model.TTID
                });
                condition.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = "UserID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                    Value = userids.ToArray()
                });
                // Users are looked up by the login user's TTID and the given IDs. If the number
                // found differs from the distinct ID count, the check fails, but userinfoList
                // still holds what was found.
                userinfoList = SCMRoleManageClinet.GetInstance().GetUsers(condition);
                if (userinfoList.Count != userids.Count)
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

    }
}
