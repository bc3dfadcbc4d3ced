/*
 * Marks finished putaway lines as returned and sends two device tasks per receipt, then serves two
 * double-check searches over shipping data. ContainerBack validates the selected putaway lines and
 * their location groups, then for each receipt sends one task from R_UDF1 to R_UDF2 and a second
 * from R_UDF2 to each line's location group, reaching Commit only if every receipt succeeds.
 * SearchOrderDatas and SearchDoubleConfirmDatas build raw SQL joined with SKU_RULE, keep
 * special-medication SKUs whose pick or review signature is still empty, then apply sorting and
 * LIMIT paging. Both searches use SortFieldRegex to filter the caller's sort fields.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.AttributeEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExtensionMethodsEx;
using Quantum.FrameWorkCore.BaseClass.Extensions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.WebApp;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Http;
using SCM.WMS7.DTO.Http.Request;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class FennozaService : BaseService
    {
        /// <summary>
        /// Accepts one identifier, optionally followed by whitespace and ASC or DESC, ignoring
        /// case. For example, "ORDER_ID desc" matches but "ORDER_ID;x" does not, and the search
        /// methods drop items that fail.
        /// </summary>
        private static readonly Regex SortFieldRegex = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*(\s+(ASC|DESC))?$", RegexOptions.IgnoreCase);

        #region 容器回库
        /// <summary>
        /// Takes putaway task detail GUIDs. All checks run before any device task is sent, and the
        /// receipt loop can still throw part way through.
        /// </summary>
        public void ContainerBack(List<string> putawayTaskIdList)
        {
            // Paired with the Commit at the end, so any exception thrown before that line skips
            // it.
            SetProhibitCommit();
            // GUIDs that match nothing just give fewer rows. An empty result passes every check,
            // and the method goes straight to Commit.
            var selectedPutawayTaskList = repo.GetByQueryAsync<putaway_task_detail>(x => putawayTaskIdList.Contains(x.GUID)).Result;
            var receiptIdList = selectedPutawayTaskList.Select(x => x.RECEIPT_ID).Distinct().ToList();
            // A status below Complete means the line is not yet put away.
            if (selectedPutawayTaskList.Any(x => x.PT_STATUS_SC < PutawayStatus.Complete))
            {
                throw new BusinessException("上架任务必须全部完成上架");
            }
            // PTD_UDF2 == "Y" is the flag set further down when return tasks were sent, so a
            // second call for the same lines stops here.
            var existTaskLineId = selectedPutawayTaskList.Where(x => x.PTD_UDF2 == "Y").Select(x => x.PT_LINE_ID).ToList();
            if (existTaskLineId.Any())
            {
                throw new BusinessException($"上架任务行[{string.Join(',', existTaskLineId)}]容器回库任务已下发，请勿重复操作");
            }
            // The check widens to every location that shares a LOC_GROUP with the selected lines'
            // locations.
            var putawayLocList = selectedPutawayTaskList.Select(x => x.LOC).Distinct().ToList();
            var putawayLocGroupList = repo.GetQueryableByQuery<location>(x => putawayLocList.Contains(x.LOC)).Select(x => x.LOC_GROUP).Distinct().ToList();
            var locGroupLocList = repo.GetByQueryAsync<location>(x => putawayLocGroupList.Contains(x.LOC_GROUP)).Result;
            var locGroupLocIdList = locGroupLocList.Select(x => x.LOC).ToList();
            // Blocks on unflagged lines from the same receipts anywhere in those groups. For
            // example, a line at L1 in group G, with an unfinished task for the same receipt at L2
            // in G, throws naming L2. The status filter runs in memory after loading.
            var unConfigExistTaskStatus = repo.GetByQueryAsync<putaway_task_detail>(x => locGroupLocIdList.Contains(x.LOC) && x.PTD_UDF2 != "Y" && receiptIdList.Contains(x.RECEIPT_ID)).Result.Where(x => x.PT_STATUS_SC < PutawayStatus.Complete).ToList();

            if (unConfigExistTaskStatus.Any())
            {
                throw new BusinessException($"货位[{string.Join(',', unConfigExistTaskStatus.Select(x => x.LOC).Distinct())}]还有未完成上架的上架任务");
            }
            // Loaded once for all receipts; the loop below takes the first row per receipt.
            var receiptUdfList = repo.GetByQueryAsync<receipt_udf>(x => receiptIdList.Contains(x.RECEIPT_ID)).Result;
            // Flags are set in memory before the tasks are sent, so a later throw still skips
            // Commit.
            selectedPutawayTaskList.ForEach(x =>
            {
                x.PTD_UDF2 = "Y";
                AutoFillModelData(x);
            });
            receiptIdList.ForEach(receiptId =>
            {
                var currentPutawayTaskList = selectedPutawayTaskList.Where(x => x.RECEIPT_ID == receiptId).ToList();
                var receiptUdf = receiptUdfList.FirstOrDefault(x => x.RECEIPT_ID == receiptId);
                if (string.IsNullOrWhiteSpace(receiptUdf.R_UDF1))
                {
                    throw new BusinessException($"入库单[{receiptId}]没有维护{C.R("R_UDF1")}数据，无法生成任务");
                }
                if (string.IsNullOrWhiteSpace(receiptUdf.R_UDF2))
                {
                    throw new BusinessException($"入库单[{receiptId}]没有维护{C.R("R_UDF2")}数据，无法生成任务");
                }
                // First leg, from R_UDF1 to R_UDF2, one detail per putaway line. A null
                // PUTAWAY_QTY becomes 0.
                var lpnTaskDetailDtoList1 = currentPutawayTaskList.Select(x => new DeviceLpnTaskDetailDTO
                {
                    SKU_ID = x.SKU_ID,
                    OWNER_ID = x.OWNER_ID,
                    SKU_NAME = x.SKU_NAME,
                    TASK_QTY = x.PUTAWAY_QTY.GetValueOrDefault(),
                    LOC = receiptUdf.R_UDF1,
                    TO_LOC = receiptUdf.R_UDF2,
                    ORDER_ID = x.RECEIPT_ID,
                    DETAIL_ID = x.GUID,
                    DETAIL_LINE_ID = x.RECEIPT_LINE_ID,
                }).ToList();
                // Second leg, from R_UDF2 to the LOC_GROUP of the line's own location. That
                // location is always in locGroupLocList because the groups were derived from these
                // lines' locations.
                var lpnTaskDetailDtoList2 = currentPutawayTaskList.Select(x => new DeviceLpnTaskDetailDTO
                {
                    SKU_ID = x.SKU_ID,
                    OWNER_ID = x.OWNER_ID,
                    SKU_NAME = x.SKU_NAME,
                    TASK_QTY = x.PUTAWAY_QTY.GetValueOrDefault(),
                    LOC = receiptUdf.R_UDF2,
                    TO_LOC = locGroupLocList.FirstOrDefault(i => i.LOC == x.LOC).LOC_GROUP,
                    ORDER_ID = x.RECEIPT_ID,
                    DETAIL_ID = x.GUID,
                    DETAIL_LINE_ID = x.RECEIPT_LINE_ID,
                }).ToList();
                // A service instance is resolved for each leg, and ResetToForNewTask is called so
                // the task id checked after SendTask comes from this send.
                var conveyorTaskService = unity.Resolve<DeviceInteractiveTaskBase>(Module.RFReceiving.ToString());
                conveyorTaskService.ResetToForNewTask();
                conveyorTaskService.RegisterTaskInfo(LpnDeviceInteractiveTask.Operate.Putaway.ToString(), new DeviceInteractiveTaskOptions
                {
                    IsMatchTaskId = true
                });
                // Equipment is picked by type code "80" for this leg and "20" for the next.
                conveyorTaskService.SetDeviceInfo(string.Empty, GetEquipmentManagementByType("80"));
                conveyorTaskService.SendTask<DeviceLpnTaskDTO, List<DeviceLpnTaskDetailDTO>>(LpnDeviceInteractiveTask.Operate.Putaway.ToString(), new DeviceLpnTaskDTO
                {
                    ORDER_ID = receiptId
                }, lpnTaskDetailDtoList1);
                // An empty task id after SendTask counts as failure. The throw skips the remaining
                // receipts and the Commit.
                if (string.IsNullOrWhiteSpace(conveyorTaskService.DeviceInteractiveTaskId))
                {
                    throw new BusinessException($"入库单[{receiptId}]创建传送带任务失败");
                }
                var agvTaskService = unity.Resolve<DeviceInteractiveTaskBase>(Module.RFReceiving.ToString());
                agvTaskService.ResetToForNewTask();
                agvTaskService.RegisterTaskInfo(LpnDeviceInteractiveTask.Operate.Putaway.ToString(), new DeviceInteractiveTaskOptions
                {
                    IsMatchTaskId = true
                });
                agvTaskService.SetDeviceInfo(string.Empty, GetEquipmentManagementByType("20"));
                agvTaskService.SendTask<DeviceLpnTaskDTO, List<DeviceLpnTaskDetailDTO>>(LpnDeviceInteractiveTask.Operate.Putaway.ToString(), new DeviceLpnTaskDTO
                {
                    ORDER_ID = receiptId
                }, lpnTaskDetailDtoList2);
                if (string.IsNullOrWhiteSpace(agvTaskService.DeviceInteractiveTaskId))
                {
                    throw new BusinessException($"入库单[{receiptId}]创建AGV任务失败");
                }
            });
            // Reached only after every receipt has sent both legs.
            Commit();
        }
        #endregion

        #region 双人核对

        /// <summary>
        /// 查询订单（拣货，复核）
        /// </summary>
        public List<ShippingOrderQueryDTO> SearchOrderDatas(SearchParameters search)
        {
            // DISTINCT is needed because joining pick details repeats each order row once per
            // matching pick line. {0} is replaced by the WHERE clause from GetSqlWhere.
            string sql = "SELECT DISTINCT A.* FROM V_SHIPPING_LIST AS A JOIN SHIPPING_PICK_DETAIL AS B ON A.SHIPPING_ORDER_ID = B. SHIPPING_ORDER_ID JOIN SKU_RULE AS C ON A.SKU_OWNER_ID = C.OWNER_ID AND B.SKU_ID = C.SKU_ID WHERE {0} ";
            var status = search.QueryModel.Items.FirstOrDefault(f => f.Field == "ORDER_STATUS_SC");
            // The status filter is required and must equal Picked or Reviewed; it also chooses the
            // signature columns checked below.
            if (status == null || !new List<int> { OrderStatus.Picked, OrderStatus.Reviewed }.Contains((int)status.Value))
            {
                throw new BusinessException($"查询状态不能为空，且只能为拣货或者复核");
            }

            // Prefixes must be set before GetSqlWhere runs. Status is tested on the pick detail
            // alias B, and all other filters on the view alias A.
            status.Prefix = "B";

            search.QueryModel.Items.Where(w => w.Field != "ORDER_STATUS_SC").ToList().ForEach(f =>
            {
                f.Prefix = "A";
            });
            sql = string.Format(sql, search.GetSqlWhere());
            sql = $"{sql} AND C.IS_SPECIAL_MEDICATION = 'Y' ";
            // Picked keeps rows with no picker name or date, and Reviewed keeps rows with no
            // reviewer name or date.
            if (Convert.ToInt32(status.Value) == OrderStatus.Picked)
            {
                sql = $"{sql} AND B.D_PICKED_BY IS NULL AND B.D_PICKED_DATE IS NULL";
            }
            else if (Convert.ToInt32(status.Value) == OrderStatus.Reviewed)
            {
                sql = $"{sql} AND B.D_REVIEWED_BY IS NULL AND B.D_REVIEWED_DATE IS NULL";
            }

            if (!string.IsNullOrWhiteSpace(search.PageInfo.SortField))
            {
                // Rewrites the caller's SortField in place. For example, "ORDER_ID desc, bad;x"
                // becomes " ORDER BY A.ORDER_ID desc", and if no item is valid the sort is
                // cleared.
                var sortFields = search.PageInfo.SortField.Split(",").Select(s => s.Trim()).Where(s => SortFieldRegex.IsMatch(s)).ToArray();
                search.PageInfo.SortField = sortFields.Any()
                    ? $" ORDER BY {string.Join(",", sortFields.Select(s => $"A.{s}").ToArray())}"
                    : string.Empty;
            }
            // The offset is (page - 1) * size; page 3 with size 20 gives LIMIT 40,20.
            sql = $"{sql} {search.PageInfo.SortField} LIMIT {(search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize},{search.PageInfo.PageSize}";

            var result = repo.SqlQueryAsync<ShippingOrderQueryDTO>(sql).Result;

            string[] types = { "ShippingOrderType", "OrderStatus", };
            var description = repo.GetByQuery<sys_code_detail>(n => types.Contains(n.SYS_CODE_TYPE)).ToList();
            // ToDictionary throws if a SYS_CODE repeats within one code type.
            var statusDic = description.Where(n => n.SYS_CODE_TYPE == "OrderStatus").ToDictionary(n => n.SYS_CODE, n => n.SYS_CODE_DESCR_CH);
            var orderTypeDic = description.Where(n => n.SYS_CODE_TYPE == "ShippingOrderType").ToDictionary(n => n.SYS_CODE, n => n.SYS_CODE_DESCR_CH);

            result.ForEach(n =>
            {
                // Codes with no description fall back to the raw code text.
                n.ORDER_STATUS_DESC = statusDic.ContainsKey(n.ORDER_STATUS_SC.ToString())
                    ? statusDic[n.ORDER_STATUS_SC.ToString()]
                    : n.ORDER_STATUS_SC.ToString();
                n.ORDER_TYPE_DESC = orderTypeDic.ContainsKey(n.ORDER_TYPE_SC)
                    ? orderTypeDic[n.ORDER_TYPE_SC]
                    : n.ORDER_TYPE_SC;
            });
            return result;
        }

        /// <summary>
        /// 查询双人核对工作的订单明细
        /// </summary>
        public List<ShippingPickDetailQueryDTO> SearchDoubleConfirmDatas(SearchParameters search)
        {
            // No DISTINCT here: the view is already at pick-detail level, so every filter, status
            // included, gets alias A.
            string sql = "SELECT A.* FROM V_SHIPPING_PICK_LIST AS A JOIN SKU_RULE AS C ON A.SKU_OWNER_ID = C.OWNER_ID AND A.SKU_ID = C.SKU_ID WHERE {0} ";
            var status = search.QueryModel.Items.FirstOrDefault(f => f.Field == "ORDER_STATUS_SC");
            if (status == null || !new List<int> { OrderStatus.Picked, OrderStatus.Reviewed }.Contains((int)status.Value))
            {
                throw new BusinessException($"查询状态不能为空，且只能为拣货或者复核");
            }

            search.QueryModel.Items.ForEach(f =>
            {
                f.Prefix = "A";
            });
            sql = string.Format(sql, search.GetSqlWhere());
            sql = $"{sql} AND C.IS_SPECIAL_MEDICATION = 'Y' ";
            if (Convert.ToInt32(status.Value) == OrderStatus.Picked)
            {
                sql = $"{sql} AND A.D_PICKED_BY IS NULL AND A.D_PICKED_DATE IS NULL";
            }
            else if (Convert.ToInt32(status.Value) == OrderStatus.Reviewed)
            {
                sql = $"{sql} AND A.D_REVIEWED_BY IS NULL AND A.D_REVIEWED_DATE IS NULL";
            }
            if (!string.IsNullOrWhiteSpace(search.PageInfo.SortField))
            {
                var sortFields = search.PageInfo.SortField.Split(",").Select(s => s.Trim()).Where(s => SortFieldRegex.IsMatch(s)).ToArray();
                search.PageInfo.SortField = sortFields.Any()
                    ? $" ORDER BY {string.Join(",", sortFields.Select(s => $"A.{s}").ToArray())}"
                    : string.Empty;
            }
            // Same sort filtering and paging as the order search, e.g. page 1 with size 50 gives
            // LIMIT 0,50.
            sql = $"{sql} {search.PageInfo.SortField} LIMIT {(search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize},{search.PageInfo.PageSize}";

            return repo.SqlQueryAsync<ShippingPickDetailQueryDTO>(sql).Result;
        }

        #endregion
    }
}
