/*
 * Keeps maintenance-order detail lines and each order header's totals and location counts in step.
 * Save, delete, close and confirm each load an order and its details once. They then handle each
 * detail in its own commit and record a Y or N SyncResult per detail instead of failing the whole
 * batch. Each step updates the in-memory detail list and passes it to GenerateOrderEditDto to
 * adjust the header totals. With IS_AUTO_HOLD set to Y, new details hold inventory and deleted,
 * closed or confirmed ones are unheld. A background job pages inventory through built SQL, splits
 * the rows into orders by the plan's dimension, and saves them through SaveDetails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Model;
using Quantum.FrameWorkCore.Model.DBEnum;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Constraints.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ExtensionMethod;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using Quantum.Applications;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Application service over maintenance orders and their detail lines. The fields below are set
    /// once in the constructor, while the order, plan, constraint and inventory services are
    /// resolved inside each method.
    /// </summary>
    public class MaintenanceOrderAppService : AppServiceBase
    {
        /// <summary>
        /// Repository resolved from the work context in the constructor. It serves the LINQ
        /// queries, the raw inventory SQL and the IsOracle/IsMySql checks that choose the SQL
        /// dialect and the escaping.
        /// </summary>
        CrudRepositoryBase repo;
        /// <summary>
        /// Passed to the base class and also kept here: Hold hands unity and unitOfWork straight to
        /// ExecuteInvHold, and BuildSql reads the database from unitOfWork's DataContext.
        /// </summary>
        readonly IWmsWorkContext unity;
        readonly UnitOfWork<scmwmsContext> unitOfWork;
        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public MaintenanceOrderAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Turns inventory rows into new detail lines for orderId and saves them one at a time. For
        /// each generated detail the sequence is: optional hold, create, add to the local detail
        /// list, recompute and save the header, commit. ProhibitCommit at the start and ResetCommit
        /// just before the explicit Commit bracket that work.
        /// </summary>
        public List<SyncResult> SaveDetails(List<MaintenanceOrderInvDataDTO> details, string orderId)
        {
            var service = Unity.Resolve<IMaintenanceOrderService>();
            var results = new List<SyncResult>();
            //检验订单存在
            var order = service.Get(orderId);
            var orderDetail = service.GetDetails(orderId);
            // A current maximum line id of 7 gives 8, and an order with no details gives null, so
            // numbering starts at 1. GenerateMaintenanceOrderDetails increments its own copy, so
            // the generated details take 8, 9, 10 and so on.
            var lineId = (service.GetDetailMaxLineId(orderId) ?? 0) + 1;
            foreach (var detailEditDto in this.GenerateMaintenanceOrderDetails(details, order, lineId))
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // Holding runs before the detail is created. Only the first detail of each
                    // inventory group carries InvData, so the other details pass through Hold
                    // without holding anything.
                    if (order.IS_AUTO_HOLD == "Y")
                    {
                        Hold(detailEditDto);
                    }
                    //创建明细
                    service.CreateDetail(detailEditDto);
                    //订单明细数量
                    //更新子表数量
                    orderDetail.Add(detailEditDto.MapTo<MaintenanceOrderDetailEditDTO, maintenance_order_detail>());
                    //根据明细重新计算订单总数
                    service.Edit(GenerateOrderEditDto(order, detailEditDto.MAINTENANCE_QTY ?? 0, MaintenanceOrderOperationModule.New, orderDetail));
                    // Lifts the ProhibitCommit set at the top of the iteration right before this
                    // detail's explicit commit.
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    results.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    // Reset is called on the unit-of-work wrapper before the failure is recorded.
                    // The exception is not rethrown, so later details are still attempted.
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult { IS_OK = "N", ERROR_MSG = e.Message });
                    LogEx.LogInfo("AbnormalWorkOrderAppService.SaveMaintenanceDetails:" + e.ToJsonString());
                }
            }
            return results;
        }

        /// <summary>
        /// 自动保存时,自动订单头信息计算
        /// </summary>
        /// <param name="order"></param>
        /// <param name="qty"></param>
        /// <param name="option"></param>
        /// <param name="details"></param>
        /// <param name="confirmQty"></param>
        /// <returns></returns>
        private MaintenanceOrderEditDTO GenerateOrderEditDto(maintenance_order order, decimal qty, MaintenanceOrderOperationModule option, List<maintenance_order_detail> details, decimal confirmQty = 0m)
        {
            // The order entity is changed in place, and the caller reuses the same instance across
            // iterations, so the totals accumulate. New adds qty to both the expected and the
            // original totals: expected 100, original 100 and qty 20 give 120 and 120. Delete
            // subtracts qty from both.
            if (option == MaintenanceOrderOperationModule.New)
            {
                //非数据初始化,记录应养护总数,原计划应养护总数
                order.EXPECT_MAINTENANCE_QTY = order.EXPECT_MAINTENANCE_QTY + qty;
                order.ORIGINAL_QTY = order.ORIGINAL_QTY + qty;
            }
            //删除明细
            if (option == MaintenanceOrderOperationModule.Delete)
            {
                //非数据初始化,记录应养护总数,原计划应养护总数
                order.EXPECT_MAINTENANCE_QTY = order.EXPECT_MAINTENANCE_QTY - qty;
                order.ORIGINAL_QTY = order.ORIGINAL_QTY - qty;
            }
            //关闭养护明细
            if (option == MaintenanceOrderOperationModule.Close)
            {
                //记录应养护总数
                order.EXPECT_MAINTENANCE_QTY = order.EXPECT_MAINTENANCE_QTY - qty;
            }
            //确认养护明细
            if (option == MaintenanceOrderOperationModule.Confirm)
            {
                //记录应养护总数,实际养护总数
                order.EXPECT_MAINTENANCE_QTY = order.EXPECT_MAINTENANCE_QTY + qty;
                // Confirm passes qty as the change in the detail's quantity and confirmQty as the
                // confirmed quantity. A detail going from 50 to 45 lowers expected by 5 and raises
                // actual by 45. Close lowers only the expected total and leaves the original total
                // as planned.
                order.ACTUAL_MAINTENANCE_QTY = order.ACTUAL_MAINTENANCE_QTY + confirmQty;
            }
            //计算订单货位总数和已养护数量
            this.CalculateLoc(order, details);
            // Location counts are recomputed from the full detail list passed in, which the caller
            // has already updated for this operation. The changed entity is then mapped to the
            // edit DTO that service.Edit saves.
            return order.MapTo<maintenance_order, MaintenanceOrderEditDTO>();
        }

        /// <summary>
        /// Places one inventory hold per row attached to the detail and ties each hold to the
        /// detail's order id and line id. A null or empty InvData means nothing is held. The user
        /// id comes from the logged-in user.
        /// </summary>
        private void Hold(MaintenanceOrderDetailEditDTO detail)
        {
            if (detail.InvData == null || !detail.InvData.Any())
            {
                return;
            }
            var service = unity.Resolve<InvFunction>();
            // All rows of one call share a hold identity built from the current time, down to the
            // second.
            var holdIdentity = DateTime.Now.ToString("yyyyMMddHHmmss");
            foreach (var d in detail.InvData)
            {
                var invHoldEditDTO = d.MapTo<MaintenanceOrderInvDataDTO, InvHoldEditDTO>();
                // Each row's full available quantity is held.
                invHoldEditDTO.HOLD_QTY = d.AVAILABLE_QTY;
                invHoldEditDTO.HOLD_IDENTITY = holdIdentity;
                invHoldEditDTO.EXTERNAL_ORDER_ID = detail.MAINTENANCE_ORDER_ID;
                invHoldEditDTO.EXTERNAL_LINE_ID = detail.LINE_ID;
                service.ExecuteInvHold(unity, unitOfWork, invHoldEditDTO, UserContext.GetLoginUser().UserID);
            }
        }

        /// <summary>
        /// Groups inventory rows and expands each group into one detail per maintenance item. Null
        /// or empty input gives an empty list.
        /// </summary>
        public List<MaintenanceOrderDetailEditDTO> GenerateMaintenanceOrderDetails(List<MaintenanceOrderInvDataDTO> data, maintenance_order order, decimal maxLineId)
        {
            if (data == null || !data.Any())
            {
                return new List<MaintenanceOrderDetailEditDTO>();
            }

            //约定必须包含的属性
            List<string> must = new List<string>() { "OWNER_ID", "SKU_ID", "LOC" };
            // The grouping fields are OWNER_ID, SKU_ID and LOC, plus any comma-separated names in
            // the order's MAINTENANCE_DIMENSION.
            if (!string.IsNullOrEmpty(order.MAINTENANCE_DIMENSION))
            {
                must.AddRange(order.MAINTENANCE_DIMENSION.Split(",").ToList());
            }

            //养护项目
            var items = !string.IsNullOrEmpty(order.MAINTENANCE_ITEM) ? order.MAINTENANCE_ITEM.Split(",").ToList() : new List<string> { "" };
            // With no MAINTENANCE_ITEM the list holds a single empty item, so each group still
            // yields one detail.
            var detail = new List<MaintenanceOrderDetailEditDTO>();
            var dataMap = new Dictionary<string, List<MaintenanceOrderInvDataDTO>>();
            foreach (var d in data)
            {
                var invData = new MaintenanceOrderInvDataDTO();
                // Each row is copied with the must names passed to Extend, and the copy's
                // GenerateUniqueKey becomes the group key. The original rows, not the copies, are
                // stored under that key.
                SCM.WMS7.DTO.AutoMapper.Extend(invData, d, string.Empty, false, null, must.ToArray());
                //根据详细生成明细
                var key = invData.GenerateUniqueKey();
                if (!dataMap.ContainsKey(key)) dataMap.Add(key, new List<MaintenanceOrderInvDataDTO>());
                dataMap[key].Add(d);
            }
            foreach (var item in dataMap)
            {
                var qty = item.Value.Sum(d => d.AVAILABLE_QTY);
                var sentinel = true;
                foreach (var t in items)
                {
                    // All other fields come from the group's first row. The sentinel resets per
                    // group, so only that group's first item detail carries the rows for holding.
                    var invData = item.Value.First();
                    var entity = invData.MapTo<MaintenanceOrderInvDataDTO, MaintenanceOrderDetailEditDTO>();
                    entity.MAINTENANCE_ITEM = t;
                    entity.MAINTENANCE_ORDER_ID = order.MAINTENANCE_ORDER_ID;
                    entity.MAINTENANCE_QTY = qty;
                    entity.ORIGINAL_INV_QTY = qty;
                    entity.LINE_ID = maxLineId++;
                    //每条明细带上库存一次即可全部hold,暂时仅处理第一条明细
                    if (sentinel) { entity.InvData = item.Value.ToList(); sentinel = false; };
                    detail.Add(entity);
                }
            }
            return detail;
        }

        /// <summary>
        /// Deletes detail lines, which must belong to the order of the first entry, because the
        /// order and its details are loaded once from that id. An empty list makes First throw
        /// before the loop, outside the per-item catch. An entry that matches no loaded detail
        /// makes First throw inside the try, which gives an N result.
        /// </summary>
        public List<SyncResult> DeleteDetailsAsPossible(List<MaintenanceOrderDetailQueryDTO> details)
        {
            var service = Unity.Resolve<IMaintenanceOrderService>();
            var results = new List<SyncResult>();
            //检验订单存在
            var order = service.Get(details.First().MAINTENANCE_ORDER_ID);
            var orderDetail = service.GetDetails(details.First().MAINTENANCE_ORDER_ID);
            foreach (var item in details)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    var dto = orderDetail.First(a => a.MAINTENANCE_ORDER_ID == item.MAINTENANCE_ORDER_ID && a.LINE_ID == item.LINE_ID); ;
                    //删除明细
                    service.DeleteDetail(item.MAINTENANCE_ORDER_ID, item.LINE_ID);
                    orderDetail.Remove(dto);
                    //根据明细重新计算订单总数
                    service.Edit(GenerateOrderEditDto(order, dto.MAINTENANCE_QTY ?? 0, MaintenanceOrderOperationModule.Delete, orderDetail));
                    // The header is saved with the deleted quantity subtracted from the expected
                    // and original totals and with the locations recounted without the removed
                    // line. Only after that does the unhold run on the entity as loaded.
                    if (order.IS_AUTO_HOLD == "Y")
                    {
                        //删除明细时尝试unhold库存
                        service.UnHold(dto);
                    }
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    results.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult { IS_OK = "N", ERROR_MSG = e.Message });
                    LogEx.LogInfo("AbnormalWorkOrderAppService.DeleteDetailsAsPossible:" + e.ToJsonString());
                }
            }
            return results;
        }

        /// <summary>
        /// Closes each detail by setting status 150, which CkeckIsAreadyConfirmOrClose reports as
        /// closed, and by copying MOD_REMARK. A missing detail, or one already at 30 or 150, throws
        /// inside the try and gives an N result.
        /// </summary>
        public List<SyncResult> CloseDetailsAsPossible(string orderId, List<MaintenanceOrderDetailEditDTO> details)
        {
            var service = Unity.Resolve<IMaintenanceOrderService>();
            var results = new List<SyncResult>();
            var order = service.Get(orderId);
            var orderDetail = service.GetDetails(orderId);
            foreach (var detailEditDto in details)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    var dto = orderDetail.FirstOrDefault(a => a.MAINTENANCE_ORDER_ID == detailEditDto.MAINTENANCE_ORDER_ID && a.LINE_ID == detailEditDto.LINE_ID);
                    CkeckDetailExist(dto, detailEditDto);
                    CkeckIsAreadyConfirmOrClose(dto);
                    var editDetailDto = dto.MapTo<maintenance_order_detail, MaintenanceOrderDetailEditDTO>();
                    editDetailDto.MAINTENANCE_ORDER_STATUS_SC = 150;
                    editDetailDto.MOD_REMARK = detailEditDto.MOD_REMARK;
                    service.EditDetail(editDetailDto);
                    // The stale entity is swapped for the edited copy so CalculateLoc sees the new
                    // status. A closed location counts as maintained.
                    orderDetail.Remove(dto);
                    orderDetail.Add(editDetailDto.MapTo<MaintenanceOrderDetailEditDTO, maintenance_order_detail>());
                    // Close subtracts the detail's full quantity from the expected total only.
                    service.Edit(GenerateOrderEditDto(order, dto.MAINTENANCE_QTY ?? 0, MaintenanceOrderOperationModule.Close, orderDetail));
                    if (order.IS_AUTO_HOLD == "Y")
                    {
                        service.UnHold(dto);
                    }
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    results.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult { IS_OK = "N", ERROR_MSG = e.Message });
                    LogEx.LogInfo("AbnormalWorkOrderAppService.CloseDetailsAsPossible:" + e.ToJsonString());
                }
            }
            return results;
        }

        /// <summary>
        /// The issue check runs first and outside the loop, so a single detail with result 30 and
        /// no EXIST_ISSUES throws for the whole call before anything is saved.
        /// </summary>
        public List<SyncResult> ConfirmMaintenanceOrderDetails(string orderId, List<MaintenanceOrderDetailEditDTO> detailEditDtos)
        {
            this.CkeckExistIssuse(detailEditDtos);
            var service = Unity.Resolve<IMaintenanceOrderService>();
            var order = service.Get(orderId);
            var orderDetail = service.GetDetails(orderId);
            var results = new List<SyncResult>();
            foreach (var detailEditDto in detailEditDtos)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    var dto = orderDetail.FirstOrDefault(a => a.MAINTENANCE_ORDER_ID == detailEditDto.MAINTENANCE_ORDER_ID && a.LINE_ID == detailEditDto.LINE_ID);
                    CkeckDetailExist(dto, detailEditDto);
                    CkeckIsAreadyConfirmOrClose(dto);
                    // Read before GenerateConfirmOrderEditDetailDto, which overwrites
                    // MAINTENANCE_QTY on this same entity; the difference between the two values
                    // is what the header adjusts by. A null stored quantity makes .Value throw,
                    // which becomes an N result.
                    var oldNumber = dto.MAINTENANCE_QTY;
                    //更新明细
                    var editDetailDto = this.GenerateConfirmOrderEditDetailDto(detailEditDto, dto);
                    service.EditDetail(editDetailDto);
                    orderDetail.Remove(dto);
                    orderDetail.Add(editDetailDto.MapTo<MaintenanceOrderDetailEditDTO, maintenance_order_detail>());
                    //更新订单
                    service.Edit(GenerateOrderEditDto(order, (dto.MAINTENANCE_QTY.Value - oldNumber.Value), MaintenanceOrderOperationModule.Confirm, orderDetail, dto.MAINTENANCE_QTY.Value));
                    // The unhold receives dto after GenerateConfirmOrderEditDetailDto changed it,
                    // so dto already carries the confirmed quantity and status 30.
                    if (order.IS_AUTO_HOLD == "Y")
                    {
                        //确认时尝试unhold实际养护数量
                        service.UnHold(dto);
                    }
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    results.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult { IS_OK = "N", ERROR_MSG = e.Message });
                    LogEx.LogInfo("MaintenanceOrderAppService.ConfirmMaintenanceOrderDetails:" + e.ToJsonString());
                }
            }
            return results;
        }

        /// <summary>
        /// Counts distinct locations across all details, and distinct locations that have at least
        /// one detail at status 30 or 150. For example, A at 30, A at 10, B at 150 and C at 10 give
        /// a total of 3 and a maintained count of 2, since A counts as soon as any of its details
        /// is done.
        /// </summary>
        private void CalculateLoc(maintenance_order order, List<maintenance_order_detail> details)
        {
            //计算订单货位总数和已养护数量
            var totalLoc = details.Select(a => a.LOC).Distinct().Count();
            var maintaninedLoc = details.Where(a => new List<int>() { 30, 150 }.Contains(a.MAINTENANCE_ORDER_STATUS_SC)).Select(a => a.LOC).Distinct().Count();
            order.TOTAL_LOC_QTY = totalLoc;
            order.MAINTAINED_LOC_QTY = maintaninedLoc;
        }

        /// <summary>
        /// Copies the confirmation fields onto the loaded entity in place, stamps the time, the
        /// user and status 30, and returns a mapped copy. The quantity is replaced only by a
        /// positive value. A null, zero or negative value keeps the stored quantity, so the header
        /// change is 0 and the full stored quantity is added to actual.
        /// </summary>
        private MaintenanceOrderDetailEditDTO GenerateConfirmOrderEditDetailDto(MaintenanceOrderDetailEditDTO EditDetailDto, maintenance_order_detail detail)
        {
            detail.MAINTENANCE_DATE = DateTime.Now;
            detail.MAINTENANCE_RESULT_SC = EditDetailDto.MAINTENANCE_RESULT_SC;
            detail.MAINTENANCE_MEASURES_SC = EditDetailDto.MAINTENANCE_MEASURES_SC;
            detail.MAINTENANCE_METHOD_SC = EditDetailDto.MAINTENANCE_METHOD_SC;
            detail.EXIST_ISSUES = EditDetailDto.EXIST_ISSUES;
            detail.MAINTENANCE_BY = UserContext.GetLoginUser().UserID;
            detail.MAINTENANCE_ORDER_STATUS_SC = 30;
            detail.MAINTENANCE_QTY = EditDetailDto.MAINTENANCE_QTY > 0 ? EditDetailDto.MAINTENANCE_QTY : detail.MAINTENANCE_QTY;
            return detail.MapTo<maintenance_order_detail, MaintenanceOrderDetailEditDTO>();
        }

        /// <summary>
        /// Validates the whole batch before any work is done. Result code 30 needs EXIST_ISSUES,
        /// and the first detail without it throws a BusinessException naming its order and line.
        /// </summary>
        private void CkeckExistIssuse(List<MaintenanceOrderDetailEditDTO> detailEditDtos)
        {
            //养护结果为30时,必须有异常说明
            foreach (var d in detailEditDtos.Where(a => a.MAINTENANCE_RESULT_SC == "30").ToList())
            {
                if (string.IsNullOrEmpty(d.EXIST_ISSUES))
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]异常说明未填写"), C.R("MAINTENANCE_ORDER_ID"), d.MAINTENANCE_ORDER_ID, C.R("LINE_ID"),
                        d.LINE_ID));
                }
            }
        }

        /// <summary>
        /// Throws a BusinessException naming the requested order and line when the lookup found
        /// nothing. It reads these from the request DTO because detail is null.
        /// </summary>
        private void CkeckDetailExist(maintenance_order_detail detail, MaintenanceOrderDetailEditDTO detailEditDto)
        {
            if (detail == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]未查到信息"), C.R("MAINTENANCE_ORDER_ID"), detailEditDto.MAINTENANCE_ORDER_ID, C.R("LINE_ID"), detailEditDto.LINE_ID));
            }
        }

        /// <summary>
        /// Blocks reprocessing: status 30 is reported as already maintained and 150 as already
        /// closed, so confirm and close each reject lines the other has finished.
        /// </summary>
        private void CkeckIsAreadyConfirmOrClose(maintenance_order_detail detail)
        {
            if (detail.MAINTENANCE_ORDER_STATUS_SC == 30)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]已经养护完成"), C.R("MAINTENANCE_ORDER_ID"), detail.MAINTENANCE_ORDER_ID, C.R("LINE_ID"),
                    detail.LINE_ID));
            }

            if (detail.MAINTENANCE_ORDER_STATUS_SC == 150)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]已经关闭"), C.R("MAINTENANCE_ORDER_ID"), detail.MAINTENANCE_ORDER_ID, C.R("LINE_ID"),
                    detail.LINE_ID));
            }
        }

        /// <summary>
        /// Location entry handed to GoSkipProcessor through the IsDataCompleted interface.
        /// </summary>
        public class DetailInfo : IsDataCompleted
        {
            public string LOC { get; set; }

            public bool IsCompleted { get; set; }
        }

        /// <summary>
        /// Suggests a location for the order. Pending lines (those not at 30 or 150) are sorted by
        /// PK_LOGICAL_LOC and then LOC, and reduced to distinct locations. Because the grouping
        /// runs in memory after ToList, each location keeps its first position. GoSkipProcessor
        /// picks an index from skipSetting, and an index outside the list gives an empty string.
        /// </summary>
        public string SearchSuggestLocOfMaintenanceOrder(string orderId, GoSkipSetting skipSetting)
        {
            var detailInfos = unity.Resolve<IMaintenanceOrderService>().GetVDetails(orderId)
                .Where(a => !(new List<int> { 30, 150 }.Contains(a.MAINTENANCE_ORDER_STATUS_SC)))
                .OrderBy(a => a.PK_LOGICAL_LOC).ThenBy(a => a.LOC).ToList()
                .GroupBy(a => a.LOC).Select(n => new DetailInfo { LOC = n.Key }).ToList();

            var skipDataProcessor = new GoSkipProcessor<DetailInfo>();
            int index = skipDataProcessor.CalcSkipIndex(detailInfos, skipSetting);
            if (index >= 0 && index < detailInfos.Count)
                return detailInfos[index].LOC;
            else
                return string.Empty;
        }

        /// <summary>
        /// For each plan and owner pair in the inputs, returns the order with the greatest
        /// MAINTENANCE_ORDER_ID as compared by the query. Only pairs that have orders appear. The
        /// ids are collected first, and the orders are then loaded in a second query.
        /// </summary>
        public List<maintenance_order> SearchMaintenanceOrdersByPlan(List<string> planIds, List<string> ownerIds)
        {
            var orders = repo.GetQueryableByQuery<maintenance_order>(n => planIds.Contains(n.MAINTENANCE_PLAN_ID) && ownerIds.Contains(n.OWNER_ID));
            var ids = orders.GroupBy(n => new { n.MAINTENANCE_PLAN_ID, n.OWNER_ID }, n => n.MAINTENANCE_ORDER_ID).Select(n => n.Max()).ToList();
            return repo.GetByQuery<maintenance_order>(n => ids.Contains(n.MAINTENANCE_ORDER_ID), true, false);
        }

        /// <summary>
        /// 后台job调用方法
        /// </summary>
        /// <param name="planId"></param>
        /// <param name="orderId"></param>
        public void CreateMaintenanceOrderDetail(string planId, string orderId)
        {
            // Details are generated first. HandleOrder then deletes orderId if it still has none,
            // for example when no SKUs matched or no inventory was found.
            this.HandleMaintenanceOrderDetail(planId, orderId);
            this.HandleOrder(orderId);
        }

        private void HandleOrder(string orderId)
        {
            var orderService = unity.Resolve<IMaintenanceOrderService>();
            var orderDetail = orderService.GetDetails(orderId);
            //订单明细不存在时,删除该订单
            if (!orderDetail.Any())
            {
                orderService.Delete(orderId);
            }
        }

        /// <summary>
        /// Fills orders from inventory in pages of 500 and returns early when no SKUs qualify.
        /// Dimension 10 puts every row into orderId. Dimensions 20, 30 and 40 group the rows by
        /// AREA_ID, ZONE_ID and LOC_GROUP, and an empty or null location group is keyed as
        /// RouteKey.
        /// </summary>
        public void HandleMaintenanceOrderDetail(string planId, string orderId)
        {
            var planService = unity.Resolve<IMaintenancePlanService>();
            var orderService = unity.Resolve<IMaintenanceOrderService>();
            //养护计划
            var plan = planService.Get(planId);
            var order = orderService.Get(orderId);

            //计算可以养护的货品
            var skuIds = this.GetSkuIds(plan, order);
            if (!skuIds.Any())
            {
                return;
            }
            //生成订单明细
            var currentPage = 1;
            const int pageSize = 500;
            // Maps a group key to its order and lives across pages, so a key seen again on a later
            // page reuses the same order.
            var historyCache = new Dictionary<string, string>();

            while (true)
            {
                //查询库存,订单头信息按现有数据生成

                var sql = this.BuildSql(plan, skuIds, order.OWNER_ID, currentPage, pageSize);
                var invData = this.SearchInv(sql);
                if (!invData.Any())
                {
                    break;
                }
                //按照退单算法生成明细
                var detailMap = new Dictionary<string, List<MaintenanceOrderInvDataDTO>>();
                if (plan.MP_GEN_DIMENSION_SC == "10")
                {
                    this.SaveDetails(invData, orderId);
                }
                if (plan.MP_GEN_DIMENSION_SC == "20")
                {
                    //分区
                    detailMap = invData.GroupBy(a => a.AREA_ID).ToDictionary(k => k.Key, v => v.ToList());
                }
                if (plan.MP_GEN_DIMENSION_SC == "30")
                {
                    //分库
                    detailMap = invData.GroupBy(a => a.ZONE_ID).ToDictionary(k => k.Key, v => v.ToList());
                }
                if (plan.MP_GEN_DIMENSION_SC == "40")
                {
                    //分货位组,自动生成订单明细
                    detailMap = invData.GroupBy(a => a.LOC_GROUP).ToDictionary(k => string.IsNullOrEmpty(k.Key) ? "RouteKey" : k.Key, v => v.ToList());

                }
                if (detailMap.Any())
                {
                    // TryAdd gives the first key of each page the original order unless that key
                    // is already cached. For example, page 1 with A and B sends A to orderId and
                    // creates one new order for B. Page 2 with B and C then reuses B's order,
                    // while page 2 with C and B would send C to orderId.
                    historyCache.TryAdd(detailMap.First().Key, orderId);
                    foreach (var x in detailMap)
                    {
                        if (x.Value.Any())
                        {
                            var tempOrderId = orderId;
                            if (!historyCache.ContainsKey(x.Key))
                            {
                                // New orders copy the original header, start with zero quantities
                                // and status 10, and get their totals from SaveDetails.
                                var editDto = order.MapTo<maintenance_order, MaintenanceOrderEditDTO>();
                                //创建一张新的维护单
                                editDto.ACTUAL_MAINTENANCE_QTY = 0;
                                editDto.EXPECT_MAINTENANCE_QTY = 0;
                                editDto.ORIGINAL_QTY = 0;
                                editDto.MAINTENANCE_ORDER_STATUS_SC = 10;
                                tempOrderId = orderService.Create(editDto);
                                historyCache.Add(x.Key, tempOrderId);
                            }
                            SaveDetails(x.Value.ToList(), tempOrderId);
                        }
                    }
                }
                // A short page ends the loop. A page of exactly 500 triggers one more query, which
                // returns nothing and breaks at the top.
                if (invData.Count < pageSize)
                {
                    //不满一批次,跳出
                    break;
                }
                currentPage++;
            }
        }

        /// <summary>
        /// Starts from the constraint SKUs. When SPECIAL_MAINTENANCE_SET lists 10 among its
        /// comma-separated entries, the result is narrowed to SKUs in sku_maintenance with status
        /// 20 for the order's owner. No such SKUs gives an empty list, which stops detail
        /// generation.
        /// </summary>
        private List<string> GetSkuIds(maintenance_plan plan, maintenance_order order)
        {
            var skuIdsOfConstraint = this.GetSkuIdsByPlanConstraints(plan);

            if (!string.IsNullOrEmpty(plan.SPECIAL_MAINTENANCE_SET) && plan.SPECIAL_MAINTENANCE_SET.Split(",").ToList().Contains("10"))
            {
                //计划包含重点养护货品
                var skuIds = this.GetSkuIdsBySkuMaintenance(plan, order.OWNER_ID);
                if (!skuIds.Any())
                {
                    LogEx.LogInfo("养护计划:" + plan.MAINTENANCE_PLAN_ID + ":货主" + order.OWNER_ID + "未找到重点养护货品");
                    return skuIds;
                }
                //重点养护和约束,取集合的交集
                return skuIdsOfConstraint.Intersect(skuIds).ToList();
            }
            return skuIdsOfConstraint;
        }

        /// <summary>
        /// An empty constraint query returns no SKUs rather than all SKUs, so a plan without a
        /// constraint generates nothing.
        /// </summary>
        private List<string> GetSkuIdsByPlanConstraints(maintenance_plan plan)
        {
            //获得约束范围
            var search = this.GetConstraints(plan);
            if (!search.Items.Any())
            {
                LogEx.LogInfo("养护计划:" + plan.MAINTENANCE_PLAN_ID + "未设置货品约束");
                return new List<string>();
            }
            //获得货品范围
            var skuIds = this.SearchSkuIds(search);
            if (!skuIds.Any())
            {
                LogEx.LogInfo("养护计划:" + plan.MAINTENANCE_PLAN_ID + ":货品约束未找到货品");
            }
            return skuIds;
        }

        /// <summary>
        /// Runs the given SQL as it is and maps the columns onto MaintenanceOrderInvDataDTO.
        /// </summary>
        public List<MaintenanceOrderInvDataDTO> SearchInv(string sql)
        {
            return repo.SqlQuery<MaintenanceOrderInvDataDTO>(sql, null);
        }

        /// <summary>
        /// 查询库存数据
        /// </summary>
        /// <param name="plan"></param>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        private string BuildSql(maintenance_plan plan, List<string> skuIds, string ownerId, int currentPage, int pageSize)
        {
            // The base filter keeps rows that are flagged for maintenance and whose whole quantity
            // is available and positive. The join adds AREA_ID for area grouping and exclusion.
            // Owner and SKU values go through EscapeSql before being embedded.
            var sql = "SELECT a.*,b.AREA_ID FROM vinventory_std a " +
                      "LEFT JOIN v_area_detail_distinct b on a.ZONE_ID=b.ZONE_ID " +
                      "WHERE a.INV_QTY = a.AVAILABLE_QTY AND a.INV_QTY>0 AND a.AVAILABLE_QTY>0 AND a.IS_MAINTENANCE='Y'";
            //--限定货主
            sql = sql + string.Format(" AND a.OWNER_ID='{0}'", EscapeSql(ownerId));
            //--限定货品
            sql = sql + string.Format(" AND a.SKU_ID IN ('{0}')", string.Join("','", skuIds.Select(EscapeSql).ToArray()));

            //--优先养护计划勾选临期货品
            if (!string.IsNullOrEmpty(plan.SPECIAL_MAINTENANCE_SET) && plan.SPECIAL_MAINTENANCE_SET.Split(",").ToList().Contains("20"))
            {
                // The near-expiry option (20) keeps rows expiring 1 to IMPENDING_DAYS days from
                // now, inclusive. Oracle rounds the day difference up with ceil, and MySQL uses
                // datediff. The current time is embedded as text through string.Format.
                if (repo.IsOracle())
                    sql = sql + string.Format(" AND (a.EXPIRE_DATE IS NOT NULL AND ceil(To_date( a.EXPIRE_DATE, 'yyyy-mm-dd hh24-mi-ss') - To_date('{0}', 'yyyy-mm-dd hh24-mi-ss')) <= a.IMPENDING_DAYS AND ceil(To_date( a.EXPIRE_DATE, 'yyyy-mm-dd hh24-mi-ss') - To_date('{0}', 'yyyy-mm-dd hh24-mi-ss'))>0)", DateTime.Now);
                if (repo.IsMySql())
                    sql = sql + string.Format(" AND (a.EXPIRE_DATE IS NOT NULL AND datediff(a.EXPIRE_DATE, '{0}') <= a.IMPENDING_DAYS AND datediff(a.EXPIRE_DATE, '{0}')>0)", DateTime.Now);
            }
            //--排除养护范围
            if (!string.IsNullOrEmpty(plan.NON_MAINTENANCE_AREA))
                sql = sql + string.Format(" AND b.AREA_ID NOT IN ('{0}')", string.Join("','", plan.NON_MAINTENANCE_AREA.Split(",").Select(EscapeSql).ToArray()));
            // The area and zone exclusions are comma-separated lists on the plan, and each value
            // is escaped.
            if (!string.IsNullOrEmpty(plan.NON_MAINTENANCE_ZONE))
                sql = sql + string.Format(" AND b.ZONE_ID NOT IN ('{0}')", string.Join("','", plan.NON_MAINTENANCE_ZONE.Split(",").Select(EscapeSql).ToArray()));

            // Zero-based row offset: page 1 starts at 0, and page 3 starts at 1000 with a page
            // size of 500.
            var currentIndex = (currentPage - 1) * pageSize;
            return CommonMethod.AllocatePage(sql, unitOfWork.DataContext.Database, currentIndex, pageSize);

        }

        /// <summary>
        /// Doubles single quotes for every database, then on MySQL also doubles backslashes, so
        /// it's becomes it''s. Null passes through as null.
        /// </summary>
        private string EscapeSql(string value)
        {
            if (value == null) return null;
            var escaped = value.Replace("'", "''");
            return repo.IsMySql() ? escaped.Replace("\\", "\\\\") : escaped;
        }

        //获取约束条件
        public QueryModel GetConstraints(maintenance_plan plan)
        {
            // Looks up the constraint details of plan.SKU_CONSTRAINT_ID. None gives an empty
            // QueryModel, which the caller treats as no SKUs. Otherwise each rule is expanded by
            // AdjustSpecailOp and the results form the search query.
            var constraintDetails = unity.Resolve<IConstraintService>().GetDetailsById(plan.SKU_CONSTRAINT_ID);
            if (constraintDetails == null || !constraintDetails.Any())
            {
                return new QueryModel();
            }
            return constraintDetails.ToRuleSetValue().SelectMany(n => n.AdjustSpecailOp()).ToSearchQuery();
        }

        private List<string> GetSkuIdsBySkuMaintenance(maintenance_plan plan, string ownerId)
        {
            // Reads the SKU ids from sku_maintenance with status 20 for the given owner.
            return this.repo.GetQueryableByQuery<sku_maintenance>(a => a.SKU_MAINTENANCE_STATUS_SC == 20 && a.OWNER_ID == ownerId).Select(a => a.SKU_ID).ToList();
        }

        public List<string> SearchSkuIds(QueryModel search)
        {
            // Applies the dynamic query to v_sku_list. Distinct acts on whole rows before SKU_ID
            // is projected.
            return repo
                .GetQueryableByQuery<v_sku_list>()
                .Where(search)
                .Distinct()
                .Select(n => n.SKU_ID).ToList();
        }

        /// <summary>
        /// Operation mode passed to GenerateOrderEditDto to choose how the header totals change.
        /// Each value carries a Description.
        /// </summary>
        public enum MaintenanceOrderOperationModule
        {
            [Description("新建")]
            New = 0,
            [Description("删除")]
            Delete = 1,
            [Description("关闭")]
            Close = 2,
            [Description("确认")]
            Confirm = 3,
        }
        /// <summary>
        /// 转义SQL字符串中的值
        /// </summary>
        /// <param name="value">值</param>
        /// <returns>转义后的值</returns>
        private string EscapeSqlValue(string value)
        {
            // Returns null or empty input unchanged. On MySQL it doubles backslashes before
            // quotes, the reverse of EscapeSql, yet the output is the same, since neither step
            // adds the other's character.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            if (repo.IsMySql())
            {
                value = value.Replace("\\", "\\\\");
            }
            return value.Replace("'", "''");
        }
    }
}
