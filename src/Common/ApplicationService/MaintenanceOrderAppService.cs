/*
 * Builds and maintains maintenance order data. It turns inventory rows into order detail DTOs,
 * recalculates order quantities and location counters, checks detail edits before they are
 * confirmed, and builds the paged inventory SQL for a maintenance plan.
 * GenerateMaintenanceOrderDetails groups inventory rows by dimension and emits one detail per
 * group and maintenance item. GenerateOrderEditDto changes the order's counters according to the
 * operation and then calls CalculateLoc. SKU selection runs from GetSkuIds through
 * GetSkuIdsByPlanConstraints and SearchSkuIds, and may be narrowed to key-maintenance SKUs.
 * BuildSql then filters inventory by those SKUs. The repo field backs every query here.
 */
#pragma warning disable CS1998
#pragma warning disable CS1570

using System;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Api;
using SCM.Contract.WMS7;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.Common;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.AuthRight;
using Quantum.FrameWorkCore.DICache;
using Quantum.FrameWorkCore.DynamicWebAPI;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.SystemVariableService;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.VariableService.CurrentVariableImplement;
using Quantum.FrameWorkCore.VariableService.RootVariableImplement;
using Quantum.FrameWorkCore.WebAPI;
using Quantum.FrameWorkCore.WorkFlowCore;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models.View;
using SCM.WMS7.Service.Common.ApplicationService.ServiceContract;
using SCM.WMS7.Service.Common.ApplicationService.Rule.AppExecuteBusinessRule;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.WorkFlowLink;
using System.Collections.Generic;
using SCM.WMS7.Model.Models.Constant;
using SCM.WMS7.OSS.Service;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Query;
using static SCM.WMS7.Model.Models.View.CustomizedDtoContainer;
using System.ComponentModel;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 养护单应用服务
    /// </summary>
    public partial class MaintenanceOrderAppService : AppServiceBase
    {
        #region 私有变量
        /// <summary>
        /// Every query here goes through this repository, and EscapeSqlValue and BuildSql check it
        /// to tell a MySQL database from an Oracle one.
        /// </summary>
        private CrudRepositoryBase repo ;
        private IWmsWorkContext unity;
        /// <summary>
        /// BuildSql passes this context's Database to CommonMethod.AllocatePage to wrap the SQL in
        /// paging.
        /// </summary>
        private UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap;
        #endregion

        #region 公有方法
        /// <summary>
        /// 生成更新的值
        /// </summary>
        /// <param name="order">单据</param>
        /// <param name="qty">新增数量</param>
        /// <param name="option">操作方式</param>
        /// <param name="details">单据明细</param>
        /// <param name="confirmQty">养护数量</param>
        /// <returns></returns>
        private MaintenanceOrderEditDTO GenerateOrderEditDto(maintenance_order order, decimal qty, MaintenanceOrderOperationModule option, List<maintenance_order_detail> details, decimal confirmQty = decimal.Zero)
        {
            // The four branches are independent ifs, but the enum values are distinct, so only one
            // branch applies. Example for New with expected 10, original 10 and qty 4: both
            // counters become 14. Delete subtracts qty from both counters, Close subtracts it only
            // from the expected quantity, and Confirm adds qty to expected and confirmQty to
            // actual.
            if (option == MaintenanceOrderOperationModule.New)
            {
                order.EXPECT_MAINTENANCE_QTY = order.EXPECT_MAINTENANCE_QTY + qty;
                order.ORIGINAL_QTY = order.ORIGINAL_QTY + qty;
            }

            if (option == MaintenanceOrderOperationModule.Delete)
            {
                order.EXPECT_MAINTENANCE_QTY = order.EXPECT_MAINTENANCE_QTY - qty;
                order.ORIGINAL_QTY=order.ORIGINAL_QTY-qty;
            }

            if (option == MaintenanceOrderOperationModule.Close)
            {
                order.EXPECT_MAINTENANCE_QTY = order.EXPECT_MAINTENANCE_QTY-qty;
            }

            if (option == MaintenanceOrderOperationModule.Confirm)
            {
                order.EXPECT_MAINTENANCE_QTY = order.EXPECT_MAINTENANCE_QTY + qty;
                order.ACTUAL_MAINTENANCE_QTY = order.ACTUAL_MAINTENANCE_QTY + confirmQty;
            }
            // This runs for every option, even an unmatched one. The order entity itself is
            // changed before mapping, so the caller's entity carries the new values. details must
            // not be null, because the LINQ calls in CalculateLoc throw on a null source.
            CalculateLoc(order,details);
            return WmsAutoMapper.Mapper.Map<maintenance_order, MaintenanceOrderEditDTO>(order);
        }

        /// <summary>
        /// 生成养护单明细
        /// </summary>
        /// <param name="data">库存搜索条件</param>
        /// <param name="order">单据</param>
        /// <param name="maxLineId">序号初始值</param>
        /// <returns></returns>
        public List<MaintenanceOrderDetailEditDTO> GenerateMaintenanceOrderDetails(List<MaintenanceOrderInvDataDTO> data, maintenance_order order, decimal maxLineId)
        {
            // Null or empty input returns an empty list before the order is read.
            if (data==null||!data.Any())
            {
                return new List<MaintenanceOrderDetailEditDTO>();
            }
            // The grouping key always uses owner, SKU and location. MAINTENANCE_DIMENSION adds
            // more property names, separated by commas.
            var dimensions = new List<string>() { "OWNER_ID", "SKU_ID", "LOC" };
            if (!string.IsNullOrEmpty(order.MAINTENANCE_DIMENSION))
            {
                dimensions.AddRange(order.MAINTENANCE_DIMENSION.Split(",").ToList());
            }
            // An empty MAINTENANCE_ITEM becomes a single empty item, so each inventory group still
            // produces exactly one detail.
            var items = string.IsNullOrEmpty(order.MAINTENANCE_ITEM) ? new List<string>{""} : order.MAINTENANCE_ITEM.Split(",").ToList();
            var maintenanceOrderDetailEditDtos = new List<MaintenanceOrderDetailEditDTO>();
            var invDataGroupByDimension = new Dictionary<string, List<MaintenanceOrderInvDataDTO>>();
            foreach (var maintenanceOrderInvDataDto in data)
            {
                // The key is built from a fresh DTO filled through Extend with the dimension
                // names. Rows that share those dimension values therefore fall into the same
                // group.
                var dimensionDtoTemp = new MaintenanceOrderInvDataDTO();
                dimensionDtoTemp.Extend(maintenanceOrderInvDataDto, string.Empty, false, null, dimensions.ToArray());
                var uniqueKey = CommonMethod.GenerateUniqueKey(dimensionDtoTemp);
                if (!invDataGroupByDimension.ContainsKey(uniqueKey))
                {
                    invDataGroupByDimension.Add(uniqueKey,new List<MaintenanceOrderInvDataDTO>());
                }
                invDataGroupByDimension[uniqueKey].Add(maintenanceOrderInvDataDto);
            }

            foreach (var item in invDataGroupByDimension)
            {
                // The group's quantity is the total AVAILABLE_QTY of its rows. Example: two rows
                // of 5 and 3 at the same owner, SKU and location give 8 on every detail made from
                // that group.
                var qty = item.Value.Sum(d => d.AVAILABLE_QTY);
                var isDisPlayInv = true;
                // Each group gets one detail per item. Example: items "A,B" and two groups give
                // four details, with LINE_ID running from maxLineId to maxLineId+3. maxLineId is a
                // value parameter, so the caller's copy does not change.
                foreach (var i in items)
                {

                    // Fields outside the dimensions come from the group's first row only.
                    var entity = item.Value.First();
                    var maintenanceOrderDetailEditDto = WmsAutoMapper.Mapper.Map<MaintenanceOrderInvDataDTO, MaintenanceOrderDetailEditDTO>(entity);
                    maintenanceOrderDetailEditDto.MAINTENANCE_ITEM = i;
                    maintenanceOrderDetailEditDto.MAINTENANCE_ORDER_ID = order.MAINTENANCE_ORDER_ID;
                    maintenanceOrderDetailEditDto.MAINTENANCE_QTY = qty;
                    maintenanceOrderDetailEditDto.ORIGINAL_INV_QTY = qty;
                    maintenanceOrderDetailEditDto.LINE_ID = maxLineId++;
                    // Only the first detail of each group carries the source inventory rows, so
                    // they are not repeated for each item.
                    if (isDisPlayInv)
                    {
                        maintenanceOrderDetailEditDto.InvData = item.Value.ToList();
                        isDisPlayInv = false;
                    }
                    maintenanceOrderDetailEditDtos.Add(maintenanceOrderDetailEditDto);
                }
            }
            return maintenanceOrderDetailEditDtos;
        }



        #endregion

        #region 私有方法
        /// <summary>
        /// Pairs a location with a completion flag to satisfy IsDataCompleted.
        /// </summary>
        public class DetailInfo : IsDataCompleted
        {
            public string LOC { get; set; }
            public bool IsCompleted { get; set; }
        }
        /// <summary>
        /// 计算养护单的总储位量和已养护储位量
        /// </summary>
        /// <param name="order">单据</param>
        /// <param name="details"></param>
        private void CalculateLoc(maintenance_order order,List<maintenance_order_detail> details)
        {
            // Both counts use distinct locations. A location counts as maintained when any of its
            // details has status 30 or 150. Example: L1 at 30, L1 at 10, L2 at 150 and L3 at 10
            // give a total of 3 and a maintained count of 2.
            var totalQty = details.Select(a=>a.LOC).Distinct().Count();
            var maintenanceQty = details.Where(a => new List<int>() {30, 150}.Contains(a.MAINTENANCE_ORDER_STATUS_SC)).Select(a => a.LOC)
                .Distinct().Count();
            order.TOTAL_LOC_QTY = totalQty;
            order.MAINTAINED_LOC_QTY = maintenanceQty;
        }

        /// <summary>
        /// 生成修改的值
        /// </summary>
        /// <param name="EditDetailDto">需修改的值</param>
        /// <param name="detail">需更新的明细</param>
        /// <returns></returns>
        private MaintenanceOrderDetailEditDTO GenerateConfirmOrderEditDetailDto(MaintenanceOrderDetailEditDTO EditDetailDto, maintenance_order_detail detail)
        {
            // Confirming stamps the current time and the login user, copies the result fields from
            // the edit DTO, and sets status 30. CkeckIsAreadyConfirmOrClose later rejects that
            // status, so the same detail cannot be confirmed twice.
            detail.MAINTENANCE_DATE = DateTime.Now;
            detail.MAINTENANCE_RESULT_SC = EditDetailDto.MAINTENANCE_RESULT_SC;
            detail.MAINTENANCE_MEASURES_SC = EditDetailDto.MAINTENANCE_MEASURES_SC;
            detail.MAINTENANCE_METHOD_SC = EditDetailDto.MAINTENANCE_METHOD_SC;
            detail.EXIST_ISSUES = EditDetailDto.EXIST_ISSUES;
            detail.MAINTENANCE_BY = UserContext.GetLoginUser().UserID;
            detail.MAINTENANCE_ORDER_STATUS_SC = 30;
            // A null or non-positive quantity in the edit keeps the detail's existing
            // MAINTENANCE_QTY.
            detail.MAINTENANCE_QTY = EditDetailDto.MAINTENANCE_QTY > 0 && EditDetailDto.MAINTENANCE_QTY != null
                    ? EditDetailDto.MAINTENANCE_QTY
                    : detail.MAINTENANCE_QTY;
            return  WmsAutoMapper.Mapper.Map<maintenance_order_detail, MaintenanceOrderDetailEditDTO>(detail);
        }

        /// <summary>
        /// 检查存在异常时是否已经填写异常说明
        /// </summary>
        /// <param name="detailEditDtos">修改的值</param>
        private void CkeckExistIssuse(List<MaintenanceOrderDetailEditDTO> detailEditDtos)
        {
            // Only edits whose result code is the string "30" need an issue description. The first
            // one without a description throws, with its order ID and line ID in the message.
            foreach (var detailEditDto in detailEditDtos.Where(a => a.MAINTENANCE_RESULT_SC == "30").ToList())
            {
                if (string.IsNullOrEmpty(detailEditDto.EXIST_ISSUES))
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]异常说明未填写"),C.R(nameof(detailEditDto.MAINTENANCE_ORDER_ID)),detailEditDto.MAINTENANCE_ORDER_ID,C.R(nameof(detailEditDto.LINE_ID)),detailEditDto.LINE_ID));
                }
            }
        }
        /// <summary>
        /// 检查需养护明细是否存在
        /// </summary>
        /// <param name="detail">明细</param>
        /// <param name="detailEditDto">修改的值</param>
        private void CkeckDetailExist(maintenance_order_detail detail, MaintenanceOrderDetailEditDTO detailEditDto)
        {
            // The message takes its IDs from the edit DTO, because the detail is null.
            if (detail==null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]未查到信息"),C.R(nameof(detailEditDto.MAINTENANCE_ORDER_ID)),detailEditDto.MAINTENANCE_ORDER_ID,C.R(nameof(detailEditDto.LINE_ID)),detailEditDto.LINE_ID));
            }
        }

        /// <summary>
        /// 检查是否已经确认或关闭
        /// </summary>
        /// <param name="detail">明细</param>
        private void CkeckIsAreadyConfirmOrClose(maintenance_order_detail detail)
        {
            // Status 30 is rejected as already maintained and 150 as closed. Any other status
            // passes.
            if (detail.MAINTENANCE_ORDER_STATUS_SC == 30)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]已经养护完成"),C.R(nameof(detail.MAINTENANCE_ORDER_ID)),detail.MAINTENANCE_ORDER_ID,C.R(nameof(detail.LINE_ID)),detail.LINE_ID));
            }
            if (detail.MAINTENANCE_ORDER_STATUS_SC == 150)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]已经关闭"),C.R(nameof(detail.MAINTENANCE_ORDER_ID)),detail.MAINTENANCE_ORDER_ID,C.R(nameof(detail.LINE_ID)),detail.LINE_ID));
                
            }
        }
        /// <summary>
        /// 生成养护单明细
        /// </summary>
        /// <param name="planId">计划单号</param>
        /// <param name="orderId">单据号</param>
        public void CreateMaintenanceOrderDetail(string planId,string orderId)
        {
            // The details are handled before the order for the same orderId.
            HandleMaintenanceOrderDetail(planId, orderId);
            HandleOrder(orderId);
        }

        /// <summary>
        /// 获取需要养护的货品ID
        /// </summary>
        /// <param name="plan">养护计划单</param>
        /// <param name="order">单据</param>
        /// <returns>需要养护的货品ID</returns>
        private List<string> GetSkuIds(maintenance_plan plan,maintenance_order order)
        {
            // Plan constraints come first. When SPECIAL_MAINTENANCE_SET contains the token "10",
            // the result is narrowed to the owner's key-maintenance SKUs. The set is split on
            // commas, so a token such as "110" does not match.
            var skuIdsByPlan = GetSkuIdsByPlanConstraints(plan);
            //优先养护全天候打开的重点货品
            if (!string.IsNullOrEmpty(plan.SPECIAL_MAINTENANCE_SET)&&plan.SPECIAL_MAINTENANCE_SET.Split(",").ToList().Contains("10"))
            {
                //各个养护计划的重点养护货品是全量的,所以这里一定包括了要优先养护的全天候打开的安全库存
                var skuMaintenance= GetSkuIdsBySkuMaintenance(plan,order.OWNER_ID);
                // If the owner has no key SKUs, the empty list is returned, so no SKU is
                // maintained.
                if (!skuMaintenance.Any())
                {
                    LogEx.LogInfo("养护计划:"+plan.MAINTENANCE_PLAN_ID+":货主"+order.OWNER_ID+"未找到重点养护货品");
                    return skuMaintenance;
                }
                // Example: plan SKUs {S1,S2,S3} and key SKUs {S2,S4} give {S2}. Intersect also
                // removes duplicates.
                return skuIdsByPlan.Intersect(skuMaintenance).ToList();
            }

            return skuIdsByPlan;
        }

        private List<string> GetSkuIdsByPlanConstraints(maintenance_plan plan)
        {
            var search = GetConstraints(plan);
            // Without constraint items, the method logs and returns an empty list without querying
            // the SKU view.
            if (!search.Items.Any())
            {
                LogEx.LogInfo("养护计划:"+plan.MAINTENANCE_PLAN_ID+"未设置货品约束");
                return new List<string>();
            }
            var skuIds = SearchSkuIds(search);
            if (!skuIds.Any())
            {
                // An empty match is only logged. The empty list is still returned.
                LogEx.LogInfo("养护计划:"+plan.MAINTENANCE_PLAN_ID+":货品约束未找到货品");
            }
            return skuIds;
        }

        /// <summary>
        /// 查询库存
        /// </summary>
        /// <param name="sql">sql</param>
        /// <returns>库存</returns>
        public List<MaintenanceOrderInvDataDTO> SearchInv(string sql)
        {
            return repo.SqlQuery<MaintenanceOrderInvDataDTO>(sql);
        }
        /// <summary>
        /// 拼接SQL
        /// </summary>
        /// <param name="plan">计划单</param>
        /// <param name="skuIds">货品列表</param>
        /// <param name="ownerId">货主ID</param>
        /// <param name="currentPage">当前页码</param>
        /// <param name="pageSize">每页数量</param>
        /// <returns></returns>
        private string BuildSql(maintenance_plan plan, List<string> skuIds,string ownerId,int currentPage,int pageSize)
        {
            // The base filter keeps only stock that is positive, fully available (INV_QTY equals
            // AVAILABLE_QTY) and flagged for maintenance. The left join adds an AREA_ID for each
            // zone.
            var sql = "SELECT a.*,b.AREA_ID FROM vinventory_std a LEFT JOIN v_area_detail_distinct b on a.ZONE_ID=b.ZONE_ID WHERE a.INV_QTY = a.AVAILABLE_QTY AND a.INV_QTY>0 AND a.AVAILABLE_QTY>0 AND a.IS_MAINTENANCE='Y'";

            sql += $" AND a.OWNER_ID='{EscapeSqlValue(ownerId)}'";
            // Each SKU is escaped and quoted. An empty skuIds list produces IN ('').
            sql += $" AND a.SKU_ID IN ('{string.Join("','", skuIds.Select(EscapeSqlValue).ToArray())}')";
            // The token "20" adds a near-expiry filter that keeps rows whose days until expiry
            // fall in the range above 0 up to IMPENDING_DAYS. Example: 5 days left with
            // IMPENDING_DAYS 7 is kept, while 0 days or fewer is dropped. On a database that is
            // neither Oracle nor MySQL, no expiry filter is added.
            if (!string.IsNullOrEmpty(plan.SPECIAL_MAINTENANCE_SET)&&plan.SPECIAL_MAINTENANCE_SET.Split(",").ToList().Contains("20"))
            {
                if (repo.IsOracle())
                {
                    sql += $@" AND (a.EXPIRE_DATE IS NOT NULL AND ceil(To_date( a.EXPIRE_DATE, 'yyyy-mm-dd hh24-mi-ss') - To_date('{DateTime.Now}', 'yyyy-mm-dd hh24-mi-ss')) <= a.IMPENDING_DAYS AND ceil(To_date( a.EXPIRE_DATE, 'yyyy-mm-dd hh24-mi-ss') - To_date('{DateTime.Now}', 'yyyy-mm-dd hh24-mi-ss'))>0)";
                }
                if (repo.IsMySql())
                {
                    sql += $@" AND (a.EXPIRE_DATE IS NOT NULL AND datediff(a.EXPIRE_DATE, '{DateTime.Now}') <= a.IMPENDING_DAYS AND datediff(a.EXPIRE_DATE, '{DateTime.Now}')>0)";
                }
            }

            if (!string.IsNullOrEmpty(plan.NON_MAINTENANCE_AREA))
            {
                // Excluded areas are checked against the joined AREA_ID. Under SQL NOT IN rules,
                // rows whose zone has no area match give NULL here and are also dropped.
                sql += $" AND b.AREA_ID NOT IN ('{string.Join("','",plan.NON_MAINTENANCE_AREA.Split(",").Select(EscapeSqlValue).ToArray())}')";
            }
            if (!string.IsNullOrEmpty(plan.NON_MAINTENANCE_ZONE))
            {
                // This compares the joined b.ZONE_ID, which is NULL for unmatched rows, so those
                // rows are dropped as well while this filter is set.
                sql += $" AND b.ZONE_ID NOT IN ('{string.Join("','",plan.NON_MAINTENANCE_ZONE.Split(",").Select(EscapeSqlValue).ToArray())}')";
            }

            // Pages start at 1. Example: page 3 with a size of 50 skips 100 rows, and page 1 skips
            // none.
            var skip = (currentPage - 1) * pageSize;
            return CommonMethod.AllocatePage(sql, unitOfWork.DataContext.Database, skip, pageSize);
        }

        /// <summary>
        /// 转义SQL字符串中的值
        /// </summary>
        /// <param name="value">值</param>
        /// <returns>转义后的值</returns>
        private string EscapeSqlValue(string value)
        {
            // Null or empty values come back unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // MySQL also treats backslash as an escape character, so backslashes are doubled
            // there. Single quotes are doubled on every database. Example: O'Brien becomes
            // O''Brien.
            if (repo.IsMySql())
            {
                value = value.Replace("\\", "\\\\");
            }
            return value.Replace("'", "''");
        }
        /// <summary>
        /// 获取重点养护货品
        /// </summary>
        /// <param name="plan">养护计划</param>
        /// <param name="ownerId">货主</param>
        private List<string> GetSkuIdsBySkuMaintenance(maintenance_plan plan,string ownerId)
        {
            // Key-maintenance SKUs are those with status 20 for this owner. The plan argument is
            // not used in the filter.
            return repo.GetQueryableByQuery<sku_maintenance>(a=>a.SKU_MAINTENANCE_STATUS_SC==20&&a.OWNER_ID==ownerId,false).Select(a=>a.SKU_ID).ToList();

        }
        /// <summary>
        /// 获取sku
        /// </summary>
        /// <param name="search">查询条件</param>
        /// <returns></returns>
        public List<string> SearchSkuIds(QueryModel search)
        {
            // The QueryModel is applied as a dynamic Where. Distinct works on whole view rows
            // before the SKU_ID projection, so the same SKU_ID can appear more than once.
            return repo.GetQueryableByQuery<v_sku_list>().Where(search,"" ).Distinct().Select(n=>n.SKU_ID).ToList();
        }
        /// <summary>
        /// Chooses which counters GenerateOrderEditDto changes. Each Description holds the display
        /// label.
        /// </summary>
        public enum MaintenanceOrderOperationModule
        {
           
            [Description("新建")]
            New=0,
            [Description("删除")]
            Delete=1,
            [Description("关闭")]
            Close=2,
            [Description("确认")]
            Confirm=3
        }
        #endregion
    }
}
