/*
 * These are custom warehouse operations built on the base service's repo, unity container and unit
 * of work. Stockup tasks for a wave's orders are allocated under a wave-keyed lock and an explicit
 * transaction. Receipt sign queries add each receipt's signed total from its detail history and
 * fill in vendor names, and incoming sign records are split into creates and edits according to
 * whether a sign detail already exists. Putaway device tasks for a pallet are launched under a
 * lock and committed only after the equipment and task id checks pass. A templated request can be
 * posted to an equipment's configured address, and QC lot attributes can be read for a receipt
 * line.
 */
using SCM.WMS7.Model.TaskData;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Linq.Dynamic;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.Framework;
using SCM.WMS7.Service.CustomsDeclaration.Api;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.Linq.Extensions;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.CustomsDeclaration.CCS;
using SCM.WMS7.DTO.CustomsDeclaration.Excel;
using SCM.WMS7.DTO.Check;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.CustomsDeclaration.Pushauto;
using SCM.WMS7.Service.Setting;
using SCM.WMS7.Service.ThreeCarrierInterface;
using FunctionStatusProxyService;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    /// <summary>
    /// 个性化定制Service
    /// </summary>
    public partial class SolnoRenExpandService : BaseService, Common.ApplicationService.IAppService
    {
        /// <summary>
        /// 补单后拣货分配:将备货任务分配给出库单
        /// </summary>
        public void AssignOrderStockupTask(string waveId)
        {
            // The lock is keyed by the wave id, so its scope is one wave, and it is bound to the
            // current warehouse before Lock is called.
            using (var funcStatusLock = QuantumLockManagerProxy.GetQuantumLockManager("StockupTaskDeviceTask", waveId))
            {
                funcStatusLock.SetWhId(CommonMethod.GetWhGid(unity));
                funcStatusLock.Lock();

                var orders = repo.GetByQuery<shipping_order>(n => n.WAVE_ID == waveId);
                var orderIds = orders.Select(n => n.SHIPPING_ORDER_ID).ToList();
                // Only stockup details with an empty DESIGNATE_BY on the wave's orders are passed
                // on, so details that already have a value there are left alone.
                var stockupDetails =
                    repo.GetByQuery<shipping_stockup_detail>(
                        n => orderIds.Contains(n.SHIPPING_ORDER_ID) && string.IsNullOrEmpty(n.DESIGNATE_BY));
                var outboundInfoService = unity.Resolve<OutboundInfoService>();

                // The unit of work writes its pending changes first, then the database transaction
                // is committed; an exception from the allocation or from either commit lands in
                // the catch and triggers a rollback.
                using (var trans = unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        outboundInfoService.AutoAssignOrderStockupTask(stockupDetails, orders, unity);
                        unitofWork.Commit(true);
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        // A rollback failure is only logged at debug level, so the exception that
                        // reaches the caller is the one from the allocation or commit.
                        try
                        {
                            trans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            exr.Message.LogDebug();
                        }

                        throw ex;
                    }
                }
            }
        }

        #region 回单签收

        /// <summary>
        /// 回单签收信息
        /// </summary>
        public List<ReceiptSignQueryDTO> GetReceiptSignInfo(SearchParameters search)
        {
            CheckSearchParam(search);

            var dtoResults = new List<ReceiptSignQueryDTO>();
            // An empty page returns an empty list at once, skipping the history lookup.
            var results = repo.GetByPage<receipt>(search, "");
            if (!results.Any())
            {
                return dtoResults;
            }

            Mapper.Map(results.ToList(), dtoResults);

            var receiptIds = results.Select(s => s.RECEIPT_ID).ToList();
            var receiptDetailHistory = repo.GetQueryableByQuery<receipt_detail_history>(a => receiptIds.Contains(a.RECEIPT_ID));
            // Only RECEIPT_ID and RDH_UDF6 are selected, and the rows are materialized before
            // grouping, so the grouping runs in memory.
            var signGroup = receiptDetailHistory.Select(n => new
            {
                n.RECEIPT_ID,
                n.RDH_UDF6
            }).ToList().GroupBy(n => n.RECEIPT_ID);

            //dictionary(key=ReceiptId value=总签收数)
            var receiptDetailHistoryDirs = signGroup.ToDictionary(n => n.Key, n => n.Sum(s => s.RDH_UDF6.ToDecimal()));
            // RDH_UDF6 holds text that is summed through ToDecimal; for example, history rows "3"
            // and "2.5" for one receipt give a total of 5.5. Receipts without history rows keep
            // the TOTAL_SIGN_QTY set by the mapping.
            if (receiptDetailHistoryDirs.Any())
            {
                dtoResults.ForEach(f =>
                {
                    if (receiptDetailHistoryDirs.ContainsKey(f.RECEIPT_ID))
                    {
                        f.TOTAL_SIGN_QTY = receiptDetailHistoryDirs[f.RECEIPT_ID];
                    }
                });
            }

            return dtoResults.ToConvertValue<List<ReceiptSignQueryDTO>>();
        }

        /// <summary>
        /// 回单签收明细:查找回单中已经签收的商品(10050575需求)
        /// </summary>
        public List<ReceiptDetailHistoryEditDTO> GetReceiptSignDetails(SearchParameters search)
        {
            CheckSearchParam(search);

            var dtoResults = new List<ReceiptDetailHistoryEditDTO>();
            var results = repo.GetByPage<receipt_detail_history>(search, "");
            // Vendor ids are collected non-empty and distinct, so the cache is registered once for
            // the whole page; a vendor the cache does not return leaves VENDOR_NAME null through
            // the null-conditional.
            var partenrCodes = results.Where(w => !string.IsNullOrEmpty(w.VENDOR_ID))
                .Select(s => s.VENDOR_ID).Distinct().ToArray();
            Mapper.Map(results.ToList(), dtoResults);

            if (dtoResults.Any() && partenrCodes.Any())
            {
                //供应商
                var parterData = unity.Resolve<CacheParterData>();
                parterData.RegisterVendor(partenrCodes);
                dtoResults.ForEach(f => f.VENDOR_NAME = parterData.GetVendor(f.VENDOR_ID)?.VENDOR_NAME);
            }

            return dtoResults;
        }


        /// <summary>
        /// 保存回单签收信息
        /// </summary>
        public List<SyncResult> SaveReceiptSigngOrder(List<CreateReceiptSignApiDTO> receiptSingDatas)
        {
            var syncResults = new List<SyncResult>();
            CheckReceiptSignData(receiptSingDatas);

            var receiptDetailHistorytSignAppService = unity.Resolve<ReceipDetailHistorytSignAppService>();
            var receiptDeatailHistoryIds = receiptSingDatas.Select(s => s.RECEIPT_HISTORY_GUID);
            // Sign details already stored for the incoming RECEIPT_HISTORY_GUID values decide the
            // split.
            var signList = repo.GetQueryableByQuery<receipt_sign_detail>(r => receiptDeatailHistoryIds.Contains(r.RECEIPT_HISTORY_GUID), false).Select(s => s.RECEIPT_HISTORY_GUID);

            // For example, inputs A and B where only B already has a receipt_sign_detail send A to
            // create and B to edit. Create results come first in the returned list, then edit
            // results.
            var createData = receiptSingDatas.Where(w => !signList.Contains(w.RECEIPT_HISTORY_GUID)).ToList();
            var editData = receiptSingDatas.Where(w => signList.Contains(w.RECEIPT_HISTORY_GUID)).ToList();

            syncResults.AddRange(receiptDetailHistorytSignAppService.CreateReceiptSignAsPossible(createData));
            syncResults.AddRange(receiptDetailHistorytSignAppService.EditReceiptSignAsPossible(editData));

            return syncResults;
        }

        /// <summary>
        /// 取消回单签收
        /// </summary>
        public List<SyncResult> CancelReceiptSigngOrder(string receiptId, List<string> receiptHistoryGuids)
        {
            var syncResults = new List<SyncResult>();
            // Validation runs before the sign service is resolved, so invalid input fails before
            // any cancel work starts.
            CheckReceiptSignData(receiptId, receiptHistoryGuids);
            var receiptDetailHistorytSignAppService = unity.Resolve<ReceipDetailHistorytSignAppService>();
            syncResults.AddRange(receiptDetailHistorytSignAppService.CancelReceiptSig(receiptId, receiptHistoryGuids));
            return syncResults;
        }



        #endregion

        #region WCS任务

        /// <summary>
        /// 产生上架设备指令
        /// </summary>
        public void GeneratePutawayDeviceInteractiveTask(string lpnId, DeviceInteractiveTaskRequestDTO deviceInteractiveTask)
        {
            // The lock uses a fixed name and is not keyed by the pallet id; it is requested with
            // the NoWait condition.
            using (var funcStatusLock = QuantumLockManagerProxy.GetQuantumLockManager("SendLpnPutawayWCSTask", null, null, QuantumLockManagerProxy.LockCondition.NoWait))
            {
                funcStatusLock.SetWhId(CommonMethod.GetWhGid(unity));
                funcStatusLock.Lock();

                var allTran = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                var deviceTask = unity.Resolve<DeviceTaskService>();

                // Only details of this pallet in Processing status are used; with none, no device
                // task is launched.
                var putawayTaskDetails = repo.GetByQuery<putaway_task_detail>(n => n.LPN_ID == lpnId && n.PT_STATUS_SC == PutawayStatus.Processing);
                if (putawayTaskDetails.Count == 0)
                {
                    throw new BusinessException($"托盘[{lpnId}]还未生成上架中的任务");
                }

                foreach (var putawayTaskDetail in putawayTaskDetails)
                {
                    //产生设备交互任务中,执行者复核的逻辑是判断这个字段是空,则已经产生指令了,所以这里设置为Y
                    putawayTaskDetail.IS_CREATE_DEVICE_TASK = "Y";
                }
                // The operation type is set to Putaway before the launch, overwriting whatever
                // value the caller supplied.
                deviceInteractiveTask.Operation = DTO.Enum.MachineryTaskType.Putaway.ToString();
                //创建指令
                deviceTask.LaunchDeviceTask(Module.Inventory, deviceInteractiveTask, putawayTaskDetails.Cast<ITaskData>().ToList(), null, null);

                // The equipment code and the interactive task id are read from the first detail
                // only after LaunchDeviceTask has run; if either is empty, the exception is thrown
                // before allTran.Commit.
                if (string.IsNullOrEmpty(putawayTaskDetails[0].EQUIPMENT_CODE.GetRealString()))
                {
                    throw new BusinessException($"托盘[{lpnId}]未匹配到设备");
                }

                if (string.IsNullOrEmpty(putawayTaskDetails[0].DEVICE_INTERACTIVE_TASK_ID))
                {
                    throw new BusinessException($"托盘[{lpnId}]未生成WCS任务");
                }

                // Committing last means the Y flags and the launched task are committed only when
                // both checks have passed.
                allTran.Commit();
            }
        }

        private void NotifyInterfacePlatform(string taskId, string equipmentCode)
        {
            var equipmentManagementService = unity.Resolve<EquipmentManagementService>();
            var taskControlService = unity.Resolve<ITaskControlService>();
            var equipment = equipmentManagementService.Get(equipmentCode);

            // The equipment must exist and have both a request address and a request parameter
            // template before anything is posted.
            if (equipment == null)
            {
                throw new BusinessException($"设备[{equipmentCode}]不存在");
            }

            if (string.IsNullOrEmpty(equipment.DEVICE_REQUEST_ADDRESS))
            {
                throw new BusinessException($"设备[{equipmentCode}]请求地址为空");
            }

            if (string.IsNullOrEmpty(equipment.DEVICE_REQUEST_PARAMETER))
            {
                throw new BusinessException($"设备[{equipmentCode}]请求参数为空");
            }

            // The task must be initialized before parsing, because the Order value reads
            // taskControlService.Task.
            taskControlService.Init(taskId);
            var parseTemplateData = unity.Resolve<ParseTemplateData>();
            // Each value is wrapped in Lazy, so the login user, warehouse and task are fetched
            // only when first accessed.
            parseTemplateData.RegisterParseData("LoginUser", new Lazy<object>(() => UserContext.GetLoginUser()));
            parseTemplateData.RegisterParseData("Warehouse", new Lazy<object>(() => unity.GetWh()));
            parseTemplateData.RegisterParseData("Order", new Lazy<object>(() => taskControlService.Task));
            var bodyParameter = parseTemplateData.Parse(equipment.DEVICE_REQUEST_PARAMETER);
            // The parsed template text is sent as the single form field named body.
            var postData = new Dictionary<string, string>
            {
                { "body", bodyParameter }
            };

            var webResponse = HttpRequestHelper.GetWebResponse(equipment.DEVICE_REQUEST_ADDRESS, postData, true);
            var result = JsonConvert.DeserializeObject<ApiBaseResult>(webResponse);
            // Any flag other than true raises an exception carrying the platform's msg.
            if (result.flag != true)
            {
                throw new BusinessException($"调用接口平台出错:{result.msg}");
            }
        }

        #endregion

        #region 补充采购收货时候，按照商品的品类 + 批次，然后关联到质检结果，批量操作WMS-5399
        /// <summary>
        /// 根据采购单号和货品获取对应的批属性
        /// </summary>
        /// <param name="receiptid">采购单号</param>
        /// <param name="skuid">货品</param>
        /// <returns></returns>
        public object GetQcDetailLot(string receiptid,string skuid)
        {
             // The receipt details matching the receipt and SKU are loaded and passed to
             // CheckDetails before their line id is used.
             var receiptDetails = GetDetailForLot(receiptid,skuid);
             CheckDetails(receiptDetails,receiptid,skuid);
             // The QC row is matched by receipt id and the LINE_ID of the first receipt detail.
             // Only the first hit's lot attributes 03 to 06 are returned, as an anonymous object,
             // or null when no QC row matches.
             return repo.GetQueryableByQuery<qc_detail>(x =>x.RECEIPT_ID == receiptid && x.RECEIPT_LINE_ID == receiptDetails.FirstOrDefault().LINE_ID)
                        .Select(x =>new{x.LOT_ATTR03,x.LOT_ATTR04,x.LOT_ATTR05,x.LOT_ATTR06}).FirstOrDefault();
        }
        #endregion
    }
}
