/*
 * Groups warehouse operations that either resolve worker objects from the shared unity container
 * or query through the shared repo: receipt arrival with per-waybill equipment arrival, SKU
 * lookup, receipt lookup by waybill, container merging, accessory-code validation and pick task
 * summaries. Several methods resolve a process object, call its Init with the IDs to work on, then
 * call its action, so Init must run first. Business rule failures surface as BusinessException,
 * and the merge path logs any exception before rethrowing it.
 */
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.QUARETOR;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.DTOExtenstion;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.Utility;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 客户定制相关服务类
    /// </summary>
    public partial class QUARETORService : AppServiceBase
    {
        #region 到货通知单
        /// <summary>
        /// 到货通知单自动上架
        /// </summary>
        /// <param name="waybillNos"></param>
        /// <param name="receiptIds"></param>
        private void ReceiptArrival(List<string> waybillNos, List<string> receiptIds)
        {
            // Both workers are resolved once and reused for every receipt; Init rebinds the
            // arrival service to each receipt before SetMoreTimesArrival and Execute.
            ArrivalService arrivalService = unity.Resolve<ArrivalService>();
            EquipmentArrivalProcess equipmentArrivalProcess = unity.Resolve<EquipmentArrivalProcess>();
            foreach (string receiptId in receiptIds)
            {
                try
                {
                    arrivalService.Init(receiptId);
                    arrivalService.SetMoreTimesArrival();
                    arrivalService.Execute();
                }
                catch (BusinessException err)
                {
                    // Only code IN000008 aborts the whole loop; any other BusinessException is
                    // swallowed, so equipment arrival still runs for that receipt, while
                    // non-business exceptions propagate.
                    if (err.MesssageCode == "IN000008")
                    {
                        throw;
                    }
                }
                // Every waybill is paired with every receipt: 2 receipts and 3 waybills give 6
                // Excute calls.
                foreach (string waybillNo in waybillNos)
                {
                    equipmentArrivalProcess.Excute(receiptId, waybillNo);
                }
            }
        }
        #endregion

        #region 商品

        /// <summary>
        /// 获取货品数据
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public VSkuListQueryDTO GetSku(string ownerId, string skuId, string extension)
        {
            var result = repo.Get<v_sku_list>(s => s.SKU_ID == skuId && s.OWNER_ID == ownerId);
            var dto = WmsAutoMapper.Mapper.Map<v_sku_list, VSkuListQueryDTO>(result, new VSkuListQueryDTO());
            // Extensions run only when the mapped DTO is non-null and an extension string was
            // supplied; otherwise the plain mapped DTO is returned.
            if (dto != null && !string.IsNullOrEmpty(extension))
            {
                IDTOExtensionFactory extentionFactory = new DTOExtensionDefaultFactory();
                // The factory turns the extension string into extension objects, and each one
                // receives the single DTO wrapped in a list, so any enrichment lands on the
                // returned dto.
                List<IDTOExtension> extentionList = extentionFactory.CreateInstance<VSkuListQueryDTO>(extension);
                foreach (IDTOExtension dtoExtenstion in extentionList)
                {
                    dtoExtenstion.Extend<VSkuListQueryDTO>(repo, new List<VSkuListQueryDTO> { dto });
                }
            }
            return dto;
        }
        #endregion

        private void CheckDataExist(object data, string errMsg)
        {
            if (data == null)
            {
                // The caller's message becomes the exception text when the object is null.
                throw new BusinessException(errMsg);
            }
        }

        /// <summary>
        /// 根据运单编号获取通知单
        /// </summary>
        /// <param name="waybillNo">运单编号</param>
        /// <returns></returns>
        public List<v_receipt_list> GetReceiptByWaybillNo(string waybillNo)
        {
            // The waybill number is matched against APPOINTMENT_EQUIPMENT_ID of appointment
            // details, and Distinct collapses receipts that appear on several detail rows.
            var receiptIds = repo.GetQueryableByQuery<SCM.WMS7.Model.Models.receipt_appointment_detail>(a => a.APPOINTMENT_EQUIPMENT_ID == waybillNo).Select(s => s.RECEIPT_ID).Distinct().ToList();
            if (StringHelper.IsEmpty(receiptIds))
            {
                // Null, not an empty list, is returned when no appointment matches, so callers
                // must check for null.
                return null;
            }
            return repo.GetByQuery<v_receipt_list>(r => receiptIds.Contains(r.RECEIPT_ID));
        }

        /// <summary>
        /// 显示当前集装箱中，可以合箱到目标集装箱的集装箱
        /// </summary>
        /// <param name="fromContainerId"></param>
        /// <returns></returns>
        public List<string> GetSuggestContainerIds(string fromContainerId) 
        {
            ShippingContainerMergeProcess shippingContainerMergeProcess = unity.Resolve<ShippingContainerMergeProcess>();
            // A null target tells the merge process to work from the source container alone when
            // computing candidates.
            shippingContainerMergeProcess.Init(fromContainerId, null);

            return shippingContainerMergeProcess.GetSuggestContainerIds();
        }

        /// <summary>
        /// 用于容器合箱
        /// </summary>
        /// <param name="fromContainerId"></param>
        /// <param name="toContainerId"></param>
        public void MergeContainer(string fromContainerId,string toContainerId) 
        {
            try
            {
                // The lock is named by the target container, so two merges into the same target
                // run one at a time; it is scoped to the current warehouse and the using block
                // disposes it after the merge.
                using (QuantumLockManagerProxy locker = QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerMerge", toContainerId))
                {
                    locker.SetWhId(CommonMethod.GetWhGid(unity));
                    locker.Lock();

                    ShippingContainerMergeProcess shippingContainerMergeProcess = unity.Resolve<ShippingContainerMergeProcess>();
                    shippingContainerMergeProcess.Init(fromContainerId, toContainerId);
                    shippingContainerMergeProcess.MergeContainer();
                }
            }
            catch (Exception ex)
            {
                // The target container ID is prefixed to the logged error, and the original
                // exception is rethrown unchanged.
                LogExExt.LogFullException(toContainerId + "合流失败:", ex);
                throw;
            }
        }

        public void CheckSaveSkuExtend(List<SkuExtendEditDTO> datas)
        {
            // A null or empty list passes without checks.
            if (StringHelper.IsEmpty(datas))
                return;
            var codfes = datas.Select(s => s.EXTEND_UDF11).Distinct().ToList();
            // Duplicate codes inside the input are caught first: rows with codes A, B, A give 2
            // distinct codes against 3 rows, so it throws.
            if (codfes.Count != datas.Count)
                throw new BusinessException("存在重复的配件编码");
            // Owner and SKU come from the first row only, so every row is treated as belonging to
            // that owner and SKU.
            var skuId = datas.First().SKU_ID;
            var ownerId = datas.First().OWNER_ID;
            var prefix = "货主:" + ownerId + ",货品:" + skuId;

            IQueryable<sku_extend> skuExtends =  repo.GetQueryableByQuery<sku_extend>(a => a.SKU_ID == skuId && a.OWNER_ID == ownerId);
            // Stored rows whose GUID is in the input are excluded so an edited row does not clash
            // with its own saved code; new rows without a GUID are dropped by RemoveNull.
            var guIds = datas.Select(s => s.GUID).RemoveNull().ToList();
            var existedCodfes = skuExtends.Where(w => !guIds.Contains(w.GUID) && codfes.Contains(w.EXTEND_UDF11)).Select(s => s.EXTEND_UDF11).ToList();
            if (!StringHelper.IsEmpty(existedCodfes))
                throw new BusinessException(prefix + ",配件编码:" + string.Join(",", existedCodfes) + "已存在");
        }


        /// <summary>
        /// 获取波次未完成的任务数据
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="userId"></param>
        /// <param name="operationMode"></param>
        /// <returns></returns>
        public List<object> GetUserTasks(string waveId, string userId, string operationMode)
        {
            IWavePickTaskService wavePickTaskService = unity.Resolve<IWavePickTaskService>();
            QueryModel queryModel = wavePickTaskService.GetOperationModeCondition(operationMode, true);
            // The wave filter is added only when a wave ID is given; otherwise the operation mode
            // conditions alone select tasks.
            if (!string.IsNullOrEmpty(waveId))
            {
                queryModel.Items.Add(new ConditionItem() { Field = "WAVE_ID", Value = waveId });
            }
            var result = wavePickTaskService.GetUserTasks(userId, queryModel);
            if (result.Count>0)
            {
                var taskIds = result.Select(n => n.TASK_ID).ToArray();
                // One grouped query aggregates non-cancelled detail rows per task; TaskQty sums
                // PICKED_QTY over all of them, while PickedQty sums only rows whose status is
                // Picked.
                var taskTotalInfos = repo.SqlQuery<dynamic>("SELECT TASK_ID AS TaskId,"
                    + "COUNT(DISTINCT CUSTOMER_ID) AS CustomerCount,"
                    + "COUNT(DISTINCT SHIPPING_ORDER_ID) AS OrderCount,"
                    + "COUNT(DISTINCT SKU_ID) AS SkuCount,"
                    + "SUM(PICKED_QTY) AS TaskQty,"
                    + $"SUM(CASE WHEN PICK_STATUS='{OrderStatus.Picked}' THEN PICKED_QTY ELSE 0 END) AS PickedQty "
                    + "FROM WAVE_PICK_TASK_DETAIL "
                    + $"WHERE TASK_ID IN ('{CommonMethod.GetSqlIn(taskIds)}') AND PICK_STATUS != {CommonStatus.Cancelled} "
                    + "GROUP BY TASK_ID");

                // These settings turn task status and type codes into display names.
                var sysStatus = new SysCodeSetting(SysCodeSetting.WAVE_PICK_TASK_STATUS, unity);
                var sysType = new SysCodeSetting(SysCodeSetting.WAVE_PICK_TASK_TYPE, unity);

                return result.Select(n => new
                {
                    TaskId = n.TASK_ID,
                    WaveId = n.WAVE_ID,
                    PickArea = n.PICK_AREA,
                    TaskStatus = n.TASK_STATUS,
                    TaskStatusName = sysStatus.GetDetailName(n.TASK_STATUS),
                    PickTaskType = n.PICK_TASK_TYPE,
                    PickTaskTypeName = sysType.GetDetailName(n.PICK_TASK_TYPE),
                    CustomerCount = taskTotalInfos.First(m => m.TaskId == n.TASK_ID).CustomerCount,
                    OrderCount = taskTotalInfos.First(m => m.TaskId == n.TASK_ID).OrderCount,
                    SkuCount = taskTotalInfos.First(m => m.TaskId == n.TASK_ID).SkuCount,
                    TaskQty = taskTotalInfos.First(m => m.TaskId == n.TASK_ID).TaskQty,
                    PickedQty = taskTotalInfos.First(m => m.TaskId == n.TASK_ID).PickedQty
                }).Cast<object>().ToList();
            }
            else
            {
                // An empty list is returned when the user has no tasks.
                return new List<object>();
            }
        }
    }
}
