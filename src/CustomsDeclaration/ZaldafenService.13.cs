/*
 * Creates device-interaction tasks for quality-check call-offs, pallet putaway, empty-pallet
 * calls, return-to-stock moves and receiving moves, and generates putaway tasks for staged receipt
 * lines. Each public entry point takes a warehouse-scoped lock keyed on its business id, then
 * rejects duplicates against active device_interactive_task_detail rows. It resolves equipment by
 * udfSetting.UDF2 through BuildDeviceTask or SendPutawayWcsTask, and creates tasks inside a unit
 * of work whose commits are suppressed until the end. FullUdf5 writes a weight flag into
 * udfSetting.UDF5 before the settings are extended onto the task detail. The skuId field set by
 * GeneratePutawayTask feeds the error messages of the putaway checks.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExtendFunc;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Serializer;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Global.Cache;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Page;
using SCM.WMS7.DTO.SKUAssemble;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Export;
using SCM.WMS7.Service.Common.Import;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Middlewares;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SendTask = SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService : IZaldafenService, IAppService
    {
        public List<string> QcSendSku(string qcId, string loc, string ownerId, string skuId, UDFSettingDTO udfSetting)
        {
            // Every call-off asks for one unit, so the shared detail DTO carries TASK_QTY = 1 for
            // each pallet.
            var unit = 1;
            var deviceTaskIds = new List<string>();
            // The lock key combines the quality-check id and the SKU, so two SKUs of the same
            // quality check can be called concurrently. The lock is disposed when the using block
            // ends, including when a BusinessException is thrown.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager
                (FunctionName.QcCreateUdfDeviceTask.ToString(), qcId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, skuId: skuId))
            {
                //指定仓库级锁
                lockManager.SetWhId(_whModel.WH_GID);
                lockManager.Lock();

                var deviceTaskService = this._unity.Resolve<DeviceTaskAppService>();

                //生成设备命令（createUdfDeviceTask）
                var deviceTaskDetail = new DeviceTaskDetailDTO
                {
                    TO_LOC = loc,
                    TASK_QTY = unit,
                    LOC = "" //必传字段，实际不需要起始货位
                              //UDF1=unit,UDF2=设备类型Code,UDF3=设备编码,UDF4=topic,UDF5=nature,UDF6=业务单号,UDF7=业务标识,UDF8=当前时间字符串
                              //UDF9=混货合板所占总体积,UDF10,
                };
                // Settings are extended onto the detail before BuildDeviceTask runs. That call
                // throws if no equipment row matches UDF2.
                deviceTaskDetail.Extend(udfSetting, "DITD_");

                var deviceTask = BuildDeviceTask(udfSetting.UDF2);
                // The duplicate check runs on the fully built detail, so it sees TO_LOC and the
                // extended UDF values.
                if (CheckCreateUdfDeviceTask(deviceTaskDetail))
                {
                    throw new BusinessException("当前质检台已存在叫料任务，不允许重复提交！");
                }

                //找出要操作的数据
                var lpnIds = _repo.GetQueryableByQuery<qc_detail>(a => a.QC_ID == qcId
                        && a.QC_STATUS_SC < QcStatus.Complete
                        && a.OWNER_ID == ownerId
                        && a.SKU_ID == skuId
                        && a.QCD_UDF9 != "Y")
                    .Select(a => a.LPN_ID)
                    .Distinct()
                    .ToList();
                // All matching details may already be flagged QCD_UDF9 = "Y" or be complete. In
                // that case there is nothing to call and the request is rejected.
                if (!lpnIds.Any())
                {
                    throw new BusinessException("无数据可生成叫料任务！");
                }
                // This second query drops the owner and SKU filters. Every open, unflagged detail
                // on the selected pallets gets flagged, including details of other SKUs on the
                // same pallet.
                var qcdModels = _repo.GetByQuery<qc_detail>(a => a.QC_ID == qcId
                        && a.QC_STATUS_SC < QcStatus.Complete
                        && lpnIds.Contains(a.LPN_ID)
                        && a.QCD_UDF9 != "Y");

                //将操作数据加入设备命令
                var unitOfWork = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                //禁止Commit
                unitOfWork.ProhibitCommit();
                // The loop creates one device task per distinct pallet, reusing the same detail
                // DTO with only LPN_ID changed. For pallets [L1, L2] the result holds two task ids
                // in that order.
                foreach (var lpnId in lpnIds)
                {
                    // Setting QCD_UDF9 to "Y" marks the detail as sent, which excludes it from the
                    // next call-off query for this quality check.
                    qcdModels.Where(a => a.LPN_ID == lpnId).ToList().ForEach(a => a.QCD_UDF9 = "Y");
                    deviceTaskDetail.LPN_ID = lpnId;
                    var deviceTaskId = deviceTaskService.CreateUdfDeviceTask(deviceTask, new List<DeviceTaskDetailDTO>() { deviceTaskDetail });
                    deviceTaskIds.Add(deviceTaskId);
                }
                // Commits were blocked by ProhibitCommit above. Resetting and committing here
                // saves the UDF9 flags and the created tasks together at this one point.
                unitOfWork.ResetCommit();
                unitOfWork.Commit();

                //获取WebAPI上下文信息，创建延迟任务
                SendEventLog();
            }
            return deviceTaskIds;
        }

        /// <summary>
        /// 获取AGV的单元
        /// </summary>
        private equipment_management GetAGVEquipmentManagement(string equipmentCode)
        {
            // Returns null when no equipment has this code. Callers pass the result to
            // CheckEquipmentManagement.
            return _repo.Get<equipment_management>(a => a.EQUIPMENT_CODE == equipmentCode);
        }

        /// <summary>
        /// 托盘码上架
        /// </summary>
        public string CreatePutawayTaskAndCreateDeviceTask(string toLoc, string lpnId, UDFSettingDTO udfSetting)
        {
            // Stays empty only if an exception leaves the method before SendPutawayWcsTask runs.
            var deviceTaskId = string.Empty;
            //检查是否重复
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager
                (FunctionName.GeneralPutawayTask.ToString(), lpnId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                //指定仓库级锁
                lockManager.SetWhId(_whModel.WH_GID);
                lockManager.Lock();

                // Only putaway details still below Complete for this pallet count. A pallet that
                // is fully put away is rejected.
                var putawayDetails = _repo.GetByQueryAsync<putaway_detail>(a => a.LPN_ID == lpnId && a.PT_STATUS_SC < PutawayStatus.Complete)?.Result;
                if (!putawayDetails.Any())
                {
                    throw new BusinessException("该托盘不存在上架明细！");
                }

                //检查如果上架任务明细存在
                List<int> noVaildStatus = new List<int>()
                {
                    SendTask.ExecuteStatus.Cancelled.Ordinal(),SendTask.ExecuteStatus.Succeed.Ordinal()
                };
                // A pallet already has an active task when a detail exists with the same UDF6 and
                // UDF2 and a status other than Cancelled or Succeed. Finished and cancelled tasks
                // do not block a new one.
                if (_repo.GetQueryableByQuery<device_interactive_task_detail>(a => a.DITD_UDF6 == udfSetting.UDF6
                        && a.LPN_ID == lpnId
                        && !noVaildStatus.Contains(a.EXECUTE_STATUS)
                        && a.DITD_UDF2 == udfSetting.UDF2)
                    .Any())
                {
                    throw new BusinessException("当前托盘已存在上架任务！");
                }

                //检查是否有上架任务生成
                var putawayTaskDetails = _repo.GetByQueryAsync<putaway_task_detail>(a => a.LPN_ID == lpnId && a.PT_STATUS_SC < PutawayStatus.Complete, true, true)?.Result;
                // Putaway tasks that already exist for the pallet block the WCS task, because this
                // method creates its own tasks below.
                if (putawayTaskDetails.Any())
                {
                    throw new BusinessException("已生成上架任务，该托盘无法生成WCS任务！");
                }

                //生成上架任务
                var unitOfWork = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                //禁止Commit
                unitOfWork.ProhibitCommit();

                // The list is replaced with a fresh one to collect the tasks created by this call.
                putawayTaskDetails = new List<putaway_task_detail>();
                var putawayProcessor = _unity.Resolve<PutawayProcessor>();
                foreach (var group in putawayDetails
                    .GroupBy(x => x.RECEIPT_ID)
                    .ToList())
                {
                    // The processor is primed per receipt before any CreateTask call for that
                    // receipt's details, so details from several receipts on one pallet are
                    // handled group by group.
                    putawayProcessor.SetProcessData(group.Key);
                    foreach (var n in group)
                    {
                        // New details get PUTAWAY_QTY reset to zero before a task is created for
                        // them. Processing details keep their current quantity.
                        if (n.PT_STATUS_SC == PutawayStatus.New)
                        {
                            n.PUTAWAY_QTY = decimal.Zero;
                        }
                        putawayTaskDetails.AddRange(putawayProcessor.CreateTask(n, toLoc));
                    }
                }
                //扩展udf5
                FullUdf5(udfSetting, lpnId);
                //获取入库单对象
                var receipt = _repo.GetByID<receipt>(putawayDetails.First().RECEIPT_ID);
                // Only the receipt of the first detail is passed, even when the pallet's details
                // span several receipts.
                deviceTaskId = SendPutawayWcsTask(receipt, putawayTaskDetails, udfSetting);

                // The putaway tasks and the device task are saved together at this single Commit.
                unitOfWork.ResetCommit();
                unitOfWork.Commit();

                // 获取WebAPI上下文信息，创建延迟任务
                SendEventLog();
            }
            return deviceTaskId;
        }

        private void SendEventLog()
        {
            new TaskContextWithWh(_unity).RunAsync(e =>
            {
            });
        }

        private string SendPutawayWcsTask(receipt receipt, List<putaway_task_detail> tasks, UDFSettingDTO udfSetting)
        {
            // The device interaction handler is resolved by the Module.SS key. Equipment is looked
            // up by UDF2, and a missing row throws before any task is sent.
            var baseServer = _unity.Resolve<DeviceInteractiveTaskBase>(Module.SS.ToString());

            var equipmentManagement = GetAGVEquipmentManagement(udfSetting.UDF2);
            CheckEquipmentManagement(equipmentManagement);

            baseServer.SetDeviceInfo(string.Empty, equipmentManagement);
            // Registration must come before SendTask. The udfSetting passed here already carries
            // the UDF5 flag filled by FullUdf5.
            baseServer.RegisterTaskInfo(CrossNameTriggerType.Putaway,
                new DeviceInteractiveTaskOptions
                {
                    DetailUdf = udfSetting,
                    IsMatchTaskId = true
                });
            baseServer.SendTask(CrossNameTriggerType.Putaway, receipt, tasks);
            // The id is read after SendTask, which fills it.
            return baseServer.DeviceInteractiveTaskId;
        }

        /// <summary>
        /// 构建LPN重量
        /// </summary>
        private decimal BuildLpnWeigth()
        {
            // Read from system setting SYS-Zaldafen-10005 as a decimal.
            return CacheSysSetting.GetSettingDeciamlValue(_unity, "SYS-Zaldafen-10005");
        }

        private DeviceTaskDTO BuildDeviceTask(string equipmentCode)
        {
            var equipmentManagement = GetAGVEquipmentManagement(equipmentCode);
            CheckEquipmentManagement(equipmentManagement);
            // Every device task built here uses the equipment code as DEVICE_TYPE, priority 0 and
            // type "Move".
            return new DeviceTaskDTO
            {
                DEVICE_TYPE = equipmentManagement.EQUIPMENT_CODE, PRIORITY = 0, TASK_TYPE = "Move"
            };
        }

        private void CheckEquipmentManagement(equipment_management equipmentManagement)
        {
            if (equipmentManagement == null)
            {
                throw new BusinessException("无AGV类型的设备");
            }
        }

        private void CheckPutawayCompleted(List<putaway_detail> putawayDetails,string receiptId)
        {
            // Throws when some detail still has received quantity above its putaway quantity but
            // the current user holds no putaway task on those lines. For example, received 10 and
            // put away 6 with no task assigned by this user. The message uses the skuId field,
            // which GeneratePutawayTask sets first.
            if (putawayDetails.Any(n => n.RECEIVED_QTY > n.PUTAWAY_QTY) &&
                !GetPutawayTask(putawayDetails).Any())
            {
                throw new BusinessException(string.Format("CustomsDeclaration_000267".R(),
                    "RECEIPT_ID".R(),receiptId, "SKU_ID".R(), skuId).R());
            }
        }

        private void CheckPutawayDetail(List<putaway_detail> putawayDetails, string receiptId)
        {
            if (!putawayDetails.Any())
            {
                // The message uses the skuId field, so this check depends on GeneratePutawayTask
                // having assigned it.
                throw new BusinessException(string.Format("CustomsDeclaration_000266".R()
                    , "RECEIPT_ID".R(),receiptId, "SKU_ID".R(), skuId).R());
            }
        }

        private IQueryable<putaway_task_detail> GetPutawayTask(List<putaway_detail> putawayDetails)
        {
            // The receipt id is taken from the first detail. Callers pass details that are already
            // filtered to one receipt, and the detail LINE_IDs are matched against PT_LINE_ID.
            decimal[] lineIds = putawayDetails.Select(n => n.LINE_ID).ToArray();
            string receiptId = putawayDetails.First().RECEIPT_ID;
            // The query is returned unexecuted and untracked. CheckPutawayCompleted only evaluates
            // Any on it.
            return _repo.GetQueryableByQuery<putaway_task_detail>(n => n.RECEIPT_ID == receiptId && lineIds.Contains(n.PT_LINE_ID) && n.ASSIGN_BY == LoginUser.UserID).AsNoTracking();
        }


        /// <summary>
        /// 根据上架明细生成上架任务
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="lotInfo"></param>
        /// <returns></returns>
        public object GeneratePutawayTask(string receiptId, string skuId, DTO.Edit.LotAttribute lotInfo)
        {
            // Lock on receipt plus SKU with the RetryOneTimes condition. The skuId field assigned
            // next is read by CheckPutawayDetail and CheckPutawayCompleted.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(FunctionName.GeneralPutawayTask.ToString(), receiptId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: skuId))
            {
                //指定仓库级锁
                lockManager.SetWhId(_whModel.WH_GID);
                lockManager.Lock();
                this.skuId = skuId;
                // Only details staged at location "STAGE" are considered.
                string loc = "STAGE";
                DefaultLambdaExpression<putaway_detail> expression = new DefaultLambdaExpression<putaway_detail>(n => n.RECEIPT_ID == receiptId
                  && n.SKU_ID == skuId && n.LOC == loc);
                // The production-date filter is appended only when lot info and its PRODUCE_DATE
                // are both present. Otherwise all lots of the SKU match.
                if (lotInfo != null)
                {
                    if (lotInfo.PRODUCE_DATE != null)
                    {
                        expression.Append("PRODUCE_DATE", lotInfo.PRODUCE_DATE);
                    }
                }
                var models = _repo.GetByQuery(expression.GetExpression());
                int[] status = new int[] { PutawayStatus.New, PutawayStatus.Processing };
                // Only New and Processing details remain. The full list is kept in models, where
                // it feeds the RqQty total returned below.
                List<putaway_detail> putawayDetails = models.Where(n => status.Contains(n.PT_STATUS_SC)).ToList();
                var skuProperty = string.Empty;
                // Any failure in these checks, including the BusinessExceptions they throw, ends
                // the call with a result object carrying the message instead of an exception.
                try
                {
                    CheckPutawayDetail(putawayDetails, receiptId);
                    skuProperty = putawayDetails.First().SKU_PROPERTY;
                    // Narrowing to the SKU property of the first detail means one call handles one
                    // property. The second check confirms that something is left after narrowing.
                    putawayDetails = putawayDetails.Where(n => n.SKU_PROPERTY == skuProperty).ToList();
                    CheckPutawayDetail(putawayDetails, receiptId);
                    CheckPutawayCompleted(putawayDetails,receiptId);
                }
                catch (Exception e)
                {
                    return new { Success = true, Message = e.Message };
                }
                var unitOfWork = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                unitOfWork.ProhibitCommit();
                var receipt = _repo.GetByID<receipt>(receiptId);
                var putawayTaskDetails = new List<putaway_task_detail>();
                IReceiptService locService = _unity.Resolve<IReceiptService>();
                SuggestLocRequestDTO value=new SuggestLocRequestDTO();
                _repo.GetByID<receipt>(receiptId);
                PutawayProcessor putawayProcessor = _unity.Resolve<PutawayProcessor>();
                var cacheReceiptRelatedData = _unity.Resolve<CacheReceiptRelatedData>();
                // The receipt is registered and cached before the processor is primed, so
                // CreateTask can use this receipt's data.
                cacheReceiptRelatedData.Register(receiptId);
                cacheReceiptRelatedData.SetData(receipt);
                putawayProcessor.SetProcessData(receiptId);
                var suggestLoc = string.Empty;
                // Only details with received quantity above putaway quantity get a task. The same
                // request DTO is reused, with owner and SKU overwritten per detail.
                foreach (var v in putawayDetails.Where(n => n.RECEIVED_QTY > n.PUTAWAY_QTY).ToList())
                {
                    value.OwnerId = v.OWNER_ID;
                    value.SkuId = v.SKU_ID;

                    // One suggested location is requested per detail. CheckSuggestLocs throws when
                    // the list is null or empty, so First is only reached with a value.
                    var res=locService.CalcSuggestLocIds(value, new SuggestLocOptions() { SuggestLocQty = 1 }).LocIds;
                    CheckSuggestLocs(res, v.OWNER_ID, v.SKU_ID);
                    suggestLoc = res.First();

                    if (v.PT_STATUS_SC == PutawayStatus.New)
                    {
                        v.PUTAWAY_QTY = decimal.Zero;
                    }
                    // suggestLoc ends holding the suggestion for the last processed detail, which
                    // is the one returned as ToLog.
                    putawayTaskDetails.AddRange(putawayProcessor.CreateTask(v, suggestLoc));
                }
                unitOfWork.ResetCommit();
                unitOfWork.Commit();
                var first = putawayDetails.First();
                // Details in putawayDetails are the same objects as in models, so the zeroed
                // PUTAWAY_QTY values are part of the models sum used for RqQty. For example,
                // models summing to 8 with tasks totalling 5 gives RqQty 3.
                decimal? realSum = putawayTaskDetails.Sum(n => n.PUTAWAY_QTY);
                return new
                {
                    Loc = loc,
                    SkuId = first.SKU_ID,
                    SkuName = first.SKU_NAME,
                    PackId = first.PACK_ID,
                    EaUom = first.EA_UOM_ID,
                    RqQty = models.Sum(n => n.PUTAWAY_QTY) - realSum,
                    RealQty = realSum,
                    ToLog = string.IsNullOrEmpty(suggestLoc) ? putawayTaskDetails.First().LOC : suggestLoc,
                    SkuProperty = skuProperty
                };
            }
        }

        private void CheckSuggestLocs(List<string> suggestLocs, string ownerId, string skuid)
        {
            if (suggestLocs == null || !suggestLocs.Any())
            {
                throw new BusinessException(("货主【" + ownerId + "】货品【" + skuid + "】" + "未获取到建议货位").R());
            }
        }

        /// <summary>
        /// 更改上架中的出货口复核台库位
        /// </summary>
        /// <param name="deviceInteractiveTaskIds"></param>
        public void UpdateShippingPartLoc(List<string> deviceInteractiveTaskIds, string shippingPortLoc)
        {
            // Every task found among the given ids gets the same shipping-port location. Ids that
            // match nothing are ignored, and the call throws only when none match.
            var models = _repo.GetByIDs<device_interactive_task>(n => n.DEVICE_INTERACTIVE_TASK_ID, deviceInteractiveTaskIds);
            if (!models.Any())
            {
                throw new BusinessException("没有需要处理的数据");
            }
            models.ForEach(n => n.SHIPPING_PORT_LOC = shippingPortLoc);
            _unitofWork.Commit(true);
        }


        /// <summary>
        /// 空托呼叫任务
        /// </summary>
        public string EmptyLpnCall(string loc,UDFSettingDTO udfSetting)
        {
            var counts = 1;
            var taskId = string.Empty;

            // The using declaration holds the lock on this location until the method returns.
            using var quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("EmptyLpnCall", loc, 60,FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            quantumLockManagerProxy.SetWhId(_whModel.WH_GID);
            quantumLockManagerProxy.Lock();
            var noVaildStatus = new List<int>
            {
                ExecuteStatus.Cancelled.Ordinal(),
                ExecuteStatus.Succeed.Ordinal()
            };
            // An active call already targeting this location with the same equipment code blocks a
            // new one. Cancelled and Succeed tasks are ignored.
            if (_repo.GetQueryableByQuery<device_interactive_task_detail>(a =>a.TO_LOC == loc && (!noVaildStatus.Contains(a.EXECUTE_STATUS) && a.DITD_UDF2 == udfSetting.UDF2)).Any())
            {
                throw new BusinessException("当前起始位置已存在空托呼叫任务！");
            }

            var deviceTaskDTO = BuildDeviceTask(udfSetting.UDF2);

            // An empty-pallet call has a destination only. LOC is empty and no pallet id is set.
            var deviceTaskDetailDTO = new DeviceTaskDetailDTO
            {
                LOC = "",
                TO_LOC = loc,
                TASK_QTY = counts
            };
            deviceTaskDetailDTO.Extend(udfSetting, "DITD_");

            taskId = _unity.Resolve<DeviceTaskAppService>().CreateUdfDeviceTask(deviceTaskDTO, new List<DeviceTaskDetailDTO> { deviceTaskDetailDTO }, true);
            SendEventLog();

            return taskId;
        }

        /// <summary>
        /// Sets UDF5 to "1" when the pallet's gross weight exceeds the system setting, otherwise
        /// "0". It writes into the caller's udfSetting object.
        /// </summary>
        private void FullUdf5(UDFSettingDTO udfSetting,string lpnId)
        {
            udfSetting.UDF5 = "0";
            // Inventory rows are loaded first and then grouped in memory, summing INV_QTY per
            // owner and SKU pair.
            var skuQty=_repo.GetQueryableByQuery<vinv_lot_loc_lpn_case>(n=>n.LPN_ID==lpnId&&n.INV_QTY>0).ToList().GroupBy(n=>new
            {
                OWNER_ID=n.OWNER_ID,
                SKU_ID=n.SKU_ID
            }).ToDictionary(n=>n.Key, n=>n.Sum(a=>a.INV_QTY));
            // A pallet with no positive inventory keeps UDF5 = "0".
            if (skuQty == null || skuQty.Count == 0)
            {
                return;
            }

            var searchParameters = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
            var i = 0;
            // Each owner/SKU pair gets its own OrGroup number, shared by its two equality
            // conditions, so one query fetches all the pallet's SKUs.
            foreach (var item in skuQty)
            {
                searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "OWNER_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = item.Key.OWNER_ID, OrGroup = i.ToString() });
                searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "SKU_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = item.Key.SKU_ID, OrGroup = i.ToString() });
                i++;
            }
            var sku=_unitofWork.DataContext.skus.AsNoTracking().Where(searchParameters.QueryModel).ToList();
            decimal? gross = 0;
            // SKUs with no row or with a null or zero GROSS_WGT add nothing. For 5 units at 12 and
            // 3 units at 10 the gross is 90, and with a setting of 100 UDF5 stays "0".
            foreach (var dic in skuQty)
            {
                var s = sku.FirstOrDefault(n => n.OWNER_ID == dic.Key.OWNER_ID && n.SKU_ID == dic.Key.SKU_ID);
                if (s != null && s.GROSS_WGT.GetValueOrDefault() != 0)
                {
                    gross+= dic.Value * s.GROSS_WGT;
                }
            }

            udfSetting.UDF5 = gross <= BuildLpnWeigth() ? "0" : "1";
        }

        public string CreatePutawayBackDeviceTask(string loc, string toLoc, string lpnId, UDFSettingDTO udfSetting)
        {
            var counts = 1;
            var taskId = string.Empty;

            // The lock is per pallet and is held until the method returns.
            using var quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PutawayBackWarehouse", lpnId, 60,FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            quantumLockManagerProxy.SetWhId(_whModel.WH_GID);
            quantumLockManagerProxy.Lock();

            var noVaildStatus = new List<int>
            {
                ExecuteStatus.Cancelled.Ordinal(),
                ExecuteStatus.Succeed.Ordinal()
            };
            // A duplicate here is an active task for the same source location, pallet and
            // equipment code.
            if (_repo.GetQueryableByQuery<device_interactive_task_detail>(a => (a.LOC == loc && a.LPN_ID == lpnId) && (!noVaildStatus.Contains(a.EXECUTE_STATUS) && a.DITD_UDF2 == udfSetting.UDF2)).Any())
            {
                throw new BusinessException($"当前托盘已存在{udfSetting.UDF2}任务！");
            }

            // FullUdf5 runs before Extend reads udfSetting, so the detail receives the computed
            // weight flag.
            FullUdf5(udfSetting,lpnId);
            var deviceTaskDTO = BuildDeviceTask(udfSetting.UDF2);
            var deviceTaskDetailDTO = new DeviceTaskDetailDTO
            {
                LOC = loc,
                TO_LOC = toLoc,
                LPN_ID = lpnId,
                TASK_QTY = counts
            };
            deviceTaskDetailDTO.Extend(udfSetting, "DITD_");

            taskId = _unity.Resolve<DeviceTaskAppService>().CreateUdfDeviceTask(deviceTaskDTO, new List<DeviceTaskDetailDTO> { deviceTaskDetailDTO }, true);
            SendEventLog();

            return taskId;
        }

        public string RecevingSendSku(string loc, string lpnId, UDFSettingDTO udfSetting)
        {
            var counts = 1;
            var taskId = string.Empty;

            using var quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("RecevingSendSku", lpnId, 60,FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            quantumLockManagerProxy.SetWhId(_whModel.WH_GID);
            quantumLockManagerProxy.Lock();

            var noVaildStatus = new List<int>
            {
                ExecuteStatus.Cancelled.Ordinal(),
                ExecuteStatus.Succeed.Ordinal()
            };
            // Same duplicate rule as the return-to-stock task: source location, pallet and
            // equipment code with a status other than Cancelled or Succeed.
            if (_repo.GetQueryableByQuery<device_interactive_task_detail>(a => (a.LOC == loc && a.LPN_ID == lpnId) && (!noVaildStatus.Contains(a.EXECUTE_STATUS) && a.DITD_UDF2 == udfSetting.UDF2)).Any())
            {
                throw new BusinessException("当前起始位置已存在空托呼叫任务！");
            }
            // The pallet must appear in receipt history. Any history row for it is enough,
            // whatever its status.
            if (!_repo.GetQueryableByQuery<receipt_detail_history>(n => (n.LPN_ID == lpnId)).Any())
            {
                throw new BusinessException("该托盘没有收货任务！");
            }
            var deviceTaskDTO = BuildDeviceTask(udfSetting.UDF2);

            // No TO_LOC is set here, unlike the other moves. The destination can only come from
            // the extended UDF fields.
            var deviceTaskDetailDTO = new DeviceTaskDetailDTO
            {
                LOC = loc,
                LPN_ID = lpnId,
                TASK_QTY = counts
            };
            deviceTaskDetailDTO.Extend(udfSetting, "DITD_");

            taskId = _unity.Resolve<DeviceTaskAppService>().CreateUdfDeviceTask(deviceTaskDTO, new List<DeviceTaskDetailDTO> { deviceTaskDetailDTO }, true);
            SendEventLog();

            return taskId;
        }
    }
}
