/*
 * Links warehouse records to a device/WCS task layer. It builds inventory move tasks for a pallet
 * and returns a payload describing the new task, and it assigns count tasks to a target location
 * before pushing them to the WCS through an OpenApi endpoint. It cancels putaway after device
 * exceptions, optionally locking locations, and applies per-line device feedback to move pick
 * details. It also checks manual shipping orders against factory values and sets lot attributes by
 * QC rules. The methods share the repository `_repo`, the unit of work `_unitOfWork` and the
 * container `_unity`, and most of them stage their changes before calling `_unitOfWork.Commit`.
 */
using SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.LpnMove;
using Ipms.Model.Models;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DataValidation;
using Quantum.FrameWorkCore.DataValidation.CompoundValidator;
using Quantum.FrameWorkCore.DataValidation.PromptInfoProvider;
using Quantum.FrameWorkCore.DataValidation.RuleProvider;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Query;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Validation;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.Mitano;
using SCM.WMS7.DTO.ApiDataDTO;
using SCM.WMS7.DTO.CustomsDeclaration.Mitano;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.ThreeCarrierInterface;
using SCM.WMS7.Service.WMS;
using SCM.WMS7.Service.WMS.Inventory;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Security.Policy;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MitanoService : BaseService, IMitanoService
    {
        /// <summary>
        /// Needs a non-empty `invtorys` list, because `First()` throws on an empty list. If `toLoc`
        /// is null, each detail's target falls back to the pallet's PALLET_POSITION, which is null
        /// when no lpn record exists.
        /// </summary>
        public object GenerateMoveTaskByInvtoryinfo(List<vinventory> invtorys, string lpn, decimal? moveQty = null, string toLoc = null)
        {
            var lpnInfo = _repo.Get<lpn>(d => d.LPN_ID == lpn);
            // Only the first inventory row's location is checked against the DOCK zone, so rows of
            // a mixed list are judged by that one location.
            var loc = invtorys.First().LOC;
            var locInfo = _repo.Get<location>(d => d.LOC == loc);
            //检查储区，如果是DOCK则抛异常
            if (locInfo != null && locInfo.ZONE_ID == "DOCK")
            {
                throw new Exception($"托盘:{lpn}所在储区为DOCK,不能进行移动!");
            }
            var details = new List<inv_move_detail>();
          
            // Each row becomes one detail whose source and target pallet and case are the same, so
            // only the location changes. LINE_ID is 1 for each detail. Example: rows with
            // AVAILABLE_QTY 5 and 3 give move quantities 5 and 3 when `moveQty` is null, and 2 and
            // 2 when `moveQty` is 2.
            invtorys.ForEach(d =>
            {
                var detail = new inv_move_detail()
                {
                    MOVE_ID = d.LPN_ID,
                    SKU_ID = d.SKU_ID,
                    SKU_NAME = d.SKU_NAME,
                    LOC = d.LOC,
                    OWNER_ID = d.OWNER_ID,
                    TO_LOC = toLoc ?? lpnInfo?.PALLET_POSITION,
                    LPN_ID = d.LPN_ID,
                    CASE_ID = d.CASE_ID,
                    TO_LPN_ID = d.LPN_ID,
                    TO_CASE_ID = d.CASE_ID,
                    MOVE_QTY = moveQty != null ? moveQty : d.AVAILABLE_QTY,
                    LINE_ID = 1
                };
                details.Add(detail);
            });
            // The task is read back afterwards, not taken from SendTask: the newest InvMove
            // task whose ORDER_ID equals the pallet id, sorted by CREATED_DATE descending with a
            // page size of 1.
            SendTask(new SCM.WMS7.DTO.Api.DeviceInteractiveTaskRequestDTO { Operation = nameof(Module.Outaway) }, nameof(Module.InvMove), lpn, details);
            var search = new SearchParameters();
            search.PageInfo = new PageInfo() { CurrentPage = 1, PageSize = 1, SortDirection = "DESC", SortField = "CREATED_DATE" };
            search.QueryModel.Items.Add(
                new DynamicSearch.Model.ConditionItem { Field = "MODULE", Method = DynamicSearch.Model.QueryMethod.EqualTo, Value = nameof(MoveType.InvMove) });
            search.QueryModel.Items.Add(
                new DynamicSearch.Model.ConditionItem { Field = "ORDER_ID", Method = DynamicSearch.Model.QueryMethod.EqualTo, Value = lpn });
            var tasks = _unity.Resolve<ITaskControlService>().SearchTask(search);
            // The returned payload describes only the first inventory row. Its `count` field is
            // that row's AVAILABLE_QTY and does not use `moveQty`.
            var inv = invtorys.First();
            // The SKU extension is matched by both SKU and owner. When no record exists,
            // `categoryNo` is null.
            var udfInfo = _repo.Get<sku_udf>(d => d.SKU_ID == inv.SKU_ID && d.OWNER_ID == inv.OWNER_ID);
            if (tasks != null && tasks.Count > 0)
            {
                var task = tasks.First();
                var deviceTaskId = task.DEVICE_INTERACTIVE_TASK_ID;
                // The device detail must match the task id, the row's RECEIPT_ID as ORDER_ID, and
                // the pallet. When nothing matches, `lineId` is null.
                var detail = _repo.Get<device_interactive_task_detail>(x => x.DEVICE_INTERACTIVE_TASK_ID == deviceTaskId && x.ORDER_ID == inv.RECEIPT_ID && x.LPN_ID == lpn);
                return new
                {
                    taskId = task.DEVICE_INTERACTIVE_TASK_ID,
                    palId = inv.LPN_ID,
                    priority = task.PRIORITY,
                    fmLoc = inv.LOC,
                    toLoc = toLoc ?? lpnInfo?.PALLET_POSITION,
                    skuId = inv.SKU_ID,
                    lotName = inv.LOT_ATTR05,
                    count = inv.AVAILABLE_QTY,
                    categoryNo = udfInfo?.SKU_UDF10,
                    lineId = detail?.DETAIL_ID,
                    remark = "",
                    skuDesc = inv.SKU_NAME
                };
            }
            else
            {
                throw new Exception($"托盘:{lpn}生成任务失败!");
            }
        }

        /// <summary>
        /// Takes the device task id from the first count detail of the given count and count task.
        /// It points the still-unstarted device lines at `loc` and commits that change before
        /// calling the WCS, so a WCS failure afterwards leaves the new TO_LOC values stored. On
        /// success the pallet is marked as Body and committed a second time.
        /// </summary>
        public void InvCountGrant(string invCountId, string invCountTaskId, string loc)
        {
            var countDetails = _repo.GetByQuery<inv_count_detail>(x => x.INVCOUNT_ID == invCountId && x.INVCOUNT_TASK_ID == invCountTaskId);
            var deviceTaskId = countDetails.FirstOrDefault()?.DEVICE_INTERACTIVE_TASK_ID;
            if (string.IsNullOrWhiteSpace(deviceTaskId))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("设备任务不存在");
            }
            var lineIds = countDetails.Select(x => x.LINE_ID);
            var taskDetails = _repo.GetByQuery<device_interactive_task_detail>(x => x.DEVICE_INTERACTIVE_TASK_ID == deviceTaskId && lineIds.Contains(x.DETAIL_LINE_ID.Value) && x.EXECUTE_STATUS == (int)DeviceExcuteStatus.NoStatus);
            // If no device line is still in NoStatus, the task is treated as already granted.
            if (!taskDetails.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("设备任务已发放");
            }
            var lpn = _repo.GetByID<lpn>(countDetails.First().LPN_ID);
            // A pallet whose LPN_LOCATION is Body or Head is rejected.
            if (lpn != null && lpn.LPN_LOCATION.IsIn(LpnLocation.Body.Code(), LpnLocation.Head.Code()))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"托盘{lpn.LPN_ID}不在库内");
            }
            foreach (var detail in taskDetails)
            {
                detail.TO_LOC = loc;
                _repo.Update(detail);
            }
            _unitOfWork.Commit();
            var request = new OpenApiRequest
            {
                Whs = _whModel.WH_GID,
                TTID = UserContext.GetLoginUser().TTID,
                Interface = "SendTaskToWCS",
                ExArg1 = deviceTaskId,
                ExArg2 = _whModel.WH_ID,
                ExArg3 = string.Join(",", lineIds)
            };
            // The platform reply wraps the WCS answer as a string in `data`. An empty `data` means
            // the call failed, and the platform's `msg` is raised.
            var result = this.OpenApiPost<OpenApiRequest, string>(request, "Outbound/HttpFeedback");
            if (string.IsNullOrWhiteSpace(result.data))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result.msg);
            }
            // The WCS answer is JSON. A `stateCode` of "0" means accepted; any other value raises
            // its `errMsg`.
            var wCSResult = JsonConvert.DeserializeObject<WcsResult>(result.data);
            if (wCSResult.stateCode != "0")
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(wCSResult.errMsg);
            }
            lpn.LPN_LOCATION = LpnLocation.Body.Code();
            _unitOfWork.Commit();
        }
        /// <summary>
        /// Builds the URL from the host in system setting SYS-Mitano-10004, a slash and
        /// `relatedUrl`. For example, host "h" with "Outbound/HttpFeedback" gives
        /// "h/Outbound/HttpFeedback". A missing host fails before any request is made.
        /// </summary>
        public ApiResult<R> OpenApiPost<T, R>(T request, string relatedUrl)
        {
            var host = CacheSysSetting.GetSettingValue(_unity, "SYS-Mitano-10004");
            if (string.IsNullOrWhiteSpace(host))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("请在系统设置SYS-Mitano-10004中配置OpenApi主机地址");
            }
            var url = host + "/" + relatedUrl;
            // The request is serialized with the framework's JsonConvert before the call, so the
            // same text can be logged if the call fails.
            var postData = JsonConvert.JsonSerializer(request, false);
            try
            {
                var responseData = ThreeCarrierInterface.HttpRequestHelper.GetWebResponse(url, postData, true);
                return JsonConvert.DeserializeObject<ApiResult<R>>(responseData);
            }
            catch (Exception ex)
            {
                // Any failure in the HTTP call or in reading the reply is logged together with the
                // URL and payload. It is then raised as a BusinessException that carries only the
                // message.
                LogEx.LogInfo($"调用接口平台接口异常:{ex.Message},url:{url},postData:{postData}");
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"调用接口平台接口异常:{ex.Message}");
            }
        }

        /// <summary>
        /// Acts only when the pallet still has putaway task details in NoReceived; otherwise it
        /// returns without touching device details. `exceptionType` "2" locks the target locations,
        /// and "3" also locks every location in the same passages. Any other value cancels without
        /// locking. Finally the matching device details are marked Complete and everything is
        /// committed.
        /// </summary>
        public void WCSCancelPutaway(string lpnId, string exceptionType, string taskId)
        {
            var tasks = _repo.GetByQuery<putaway_task_detail>(x => x.LPN_ID == lpnId && x.PT_STATUS_SC == (int)PTTaskStatus.NoReceived, true);
            if (!tasks.Any())
            {
                return;
            }
            // Target locations are collected before the cancel call, so they can still be locked
            // afterwards.
            var locs = tasks.Select(x => x.TO_LOC).Distinct().ToList();
            // Receipt ids are made distinct, but the GUIDs are not; both are passed as
            // comma-joined strings.
            var receiptIds = string.Join(",", tasks.Select(x => x.RECEIPT_ID).Distinct());
            var guids = string.Join(",", tasks.Select(x => x.GUID));
            var errMsg = _unity.Resolve<InboundInfoService>().CancelPutaway(receiptIds, guids, "0");
            if (!string.IsNullOrEmpty(errMsg))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(errMsg);
            }
            if (exceptionType == "3")
            {
                //货道全部同托盘的所有托盘
                var passages = _repo.GetQueryableByQuery<location>(x => locs.Contains(x.LOC) && x.PASSAGE > 0, false).Select(x => x.PASSAGE).Distinct().ToList();
                if (passages.Any())
                {
                    // Example: a target location in passage 4 adds every location whose PASSAGE is
                    // 4. The duplicates this creates are removed before locking.
                    var locList = _repo.GetQueryableByQuery<location>(x => passages.Contains(x.PASSAGE), false).Select(x => x.LOC).ToList();
                    locs.AddRange(locList);
                }
            }
            if (exceptionType == "2" || exceptionType == "3")
            {
                locs = locs.Distinct().ToList();
                var locations = _repo.GetByIDs<location>(x => x.LOC, locs);
                foreach (var location in locations)
                {
                    location.STATUS = nameof(LocationStatus.Locked);
                    _repo.Update(location);
                }
            }
            var details = _repo.GetByQuery<device_interactive_task_detail>(x => x.LPN_ID == lpnId && x.DEVICE_INTERACTIVE_TASK_ID == taskId);
            if (details.Any())
            {
                foreach (var detail in details)
                {
                    detail.EXECUTE_STATUS = (int)DeviceExcuteStatus.Complete;
                }
            }
            _unitOfWork.Commit();
        }

        /// <summary>
        /// Checks only orders that exist and come from "FromManual"; other orders return at once.
        /// Type 301 requires `lotAttr01` to differ from `udf4`, type 311 requires them to be equal,
        /// and any other type passes. Example: a 301 order with both values "A" throws.
        /// </summary>
        public void CheckOrderDetailFactory(string shippingOrderId, string lotAttr01, string udf4)
        {
            var order = _repo.GetByID<shipping_order>(shippingOrderId);
            if (order == null || order.ORDER_FROM_SC != "FromManual")
            {
                return;
            }
            switch (order.ORDER_TYPE_SC)
            {
                case "301":
                    //工厂一致： 调拨 301
                    if (lotAttr01 == udf4)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("工厂一致，请检查");
                    }
                    break;
                case "311":
                    //工厂不一致：退库的311
                    if (lotAttr01 != udf4)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("工厂不一致，请检查");
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Processes each feedback item on its own and commits after each one. If a later item
        /// throws, the earlier items stay committed. A `taskStatus` other than "1", "2" or "3"
        /// changes nothing and only commits.
        /// </summary>
        public void DetailAllocate(List<detail> detail)
        {
            foreach (var item in detail)
            {
                var taskDetails = _repo.GetByQuery<device_interactive_task_detail>(x => x.DEVICE_INTERACTIVE_TASK_ID == item.taskId && x.LPN_ID == item.lpn);
                var pickDetails = _repo.GetByQuery<inv_move_pick_detail>(x => x.MOVE_ID == item.orderId && x.LPN_ID == item.lpn);
                // Together these tests require exactly one device detail for the task and pallet
                // and exactly one pick detail for the move and pallet.
                if (taskDetails.Count > 1 || !taskDetails.Any() || pickDetails.Count > 1 || !pickDetails.Any())
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("未查询到相关明细数据");
                }
                var pickDetail = pickDetails.FirstOrDefault();
                var taskDetail = taskDetails.FirstOrDefault();
                if (item.taskStatus == "1")
                {
                    //确认发货
                    var result = _invInfoService.DetailConfirm(pickDetail.MOVE_ID, pickDetail.LINE_ID.ToString(), pickDetail.GUID, null);
                    // Only the first result entry is checked; an IS_OK of "N" raises that entry's
                    // error.
                    if (result.FirstOrDefault().IS_OK == "N")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result.FirstOrDefault().ERROR_MSG);
                    }
                    else
                    {
                        // A confirmed pick marks the device line Checked, while a status-2 cancel
                        // marks it Complete.
                        taskDetail.EXECUTE_STATUS = (int)DeviceExcuteStatus.Checked;
                        _repo.Update(taskDetail);
                    }
                }
                if (item.taskStatus == "2")
                {
                    //取消发放
                    var result = _unity.Resolve<SCM.WMS7.Service.Common.ApplicationService.InvMoveAppService>().AutoCancelAllocateAsPossible(pickDetail.MOVE_ID, guids: new List<string> { pickDetail.GUID });
                    if (result.FirstOrDefault().IS_OK == "N")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result.FirstOrDefault().ERROR_MSG);
                    }
                    else
                    {
                        taskDetail.EXECUTE_STATUS = (int)DeviceExcuteStatus.Complete;
                        _repo.Update(taskDetail);
                    }
                }
                // The pick-exception cancel leaves the device detail status unchanged, unlike
                // status 2.
                if (item.taskStatus == "3")
                {
                    //拣货异常取消
                    var result = _unity.Resolve<SCM.WMS7.Service.Common.ApplicationService.InvMoveAppService>().AutoCancelAllocateAsPossible(pickDetail.MOVE_ID, guids: new List<string> { pickDetail.GUID });
                    if (result.FirstOrDefault().IS_OK == "N")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result.FirstOrDefault().ERROR_MSG);
                    }
                }
                _unitOfWork.Commit();
            }
        }
        /// <summary>
        /// Uses QC only when the receipt's type has SCD_UDF2 "Y" in the ReceiptType codes and the
        /// SKU rule has IS_QC "Y". In that case the lot becomes CHECK with the restricted label. A
        /// missing receipt, code or rule gives null, which leads to GOOD with the unrestricted
        /// label.
        /// </summary>
        private void SetLotAttrValue(string receiptId, receipt_detail detail, LotAttributeDTO skuLot)
        {
            var receiptType = _repo.GetQueryableByQuery<receipt>(x => x.RECEIPT_ID == receiptId).Select(x => x.RECEIPT_TYPE_SC).FirstOrDefault();
            var isCheck = _repo.GetQueryableByQuery<sys_code_detail>(x => x.SYS_CODE_TYPE == "ReceiptType" && x.SYS_CODE == receiptType)
                .Select(x => x.SCD_UDF2).FirstOrDefault();
            if (isCheck == "Y")
            {
                var skuRule = _repo.GetQueryableByQuery<sku_rule>(x => x.OWNER_ID == detail.OWNER_ID && x.SKU_ID == detail.SKU_ID)
                    .Select(x => x.IS_QC).FirstOrDefault();
                if (skuRule == "Y")
                {
                    skuLot.SKU_PROPERTY = "CHECK";
                    skuLot.LOT_ATTR07 = "限制";
                    return;
                }
            }
            skuLot.SKU_PROPERTY = "GOOD";
            skuLot.LOT_ATTR07 = "非限制";
        }
    }

}
