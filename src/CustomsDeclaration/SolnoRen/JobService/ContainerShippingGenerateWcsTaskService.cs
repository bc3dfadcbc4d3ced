/*
 * Generates outbound device carry tasks for shipping containers, using an active equipment record
 * of the requested device type. Handle loads the containers and their details, maps each container
 * to its shipping orders, and fills the shared order cache before looping. Each container is
 * validated and, if IsGenerateTask allows it, gets one task whose route depends on its UDF20 state
 * and its order's SO_UDF8: straight to the customer target, into the request's buffer zone, or out
 * of that buffer. Failures are logged per container, and the IDs of created tasks are collected by
 * flag and written back to UDF20 in one batch at the end.
 */
using Quantum.FrameWorkCore.DynamicSql;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.JobService
{
    public partial class ContainerShippingGenerateWcsTaskService : BaseJobService<ContainerShippingGenerateWcSTaskDTO>
    {
        /// <summary>
        /// Resolves the order-related data cache from the same container passed to the base class;
        /// Handle needs it before Fill, Register and GetUdf are called.
        /// </summary>
        public ContainerShippingGenerateWcsTaskService(IWmsWorkContext unityContainer) : base(unityContainer)
        {
            _shippingRelatedData = unityContainer.Resolve<CacheShippingOrderRelatedData>();
        }

        /// <summary>
        /// 发货容器ID列表
        /// </summary>
        private List<string> _shippingContaineIds;
        /// <summary>
        /// 需要更新出库容器单Udf20数据
        /// </summary>
        private Dictionary<string, List<string>> _updateUdf20Dic = new Dictionary<string, List<string>> { { "Y", new List<string>() }, { "T", new List<string>() } };
        /// <summary>
        /// 发货容器对应的出库单数据 key-发货容器ID|value-出库单
        /// </summary>
        private Dictionary<string, List<string>> _containerShippingIdDic;
        /// <summary>
        /// 出库单相关数据
        /// </summary>
        private CacheShippingOrderRelatedData _shippingRelatedData;
        /// <summary>
        /// 设备
        /// </summary>
        private equipment_management _equipment;

        protected override void Handle()
        {
            // The equipment lookup and its null check run first, so a missing device aborts the
            // whole job before any container is read; the found EQUIPMENT_CODE becomes DEVICE_TYPE
            // on every task.
            InitEquipment();
            CheckEquipmentEmtpy();

            var shippingContainerList = GetShippingContainerList();
            // Must follow GetShippingContainerList, since the detail query filters on
            // _shippingContaineIds; this call also builds _containerShippingIdDic and fills the
            // order cache used in the loop.
            var shippingContainerDetailList = GetShippingContainerDetailList();

            // Converge locations are fetched once for all distinct non-empty LOC_CONVERGE values
            // rather than per container; a container whose location has no record gets null
            // LOC_UDF1 and LOC_UDF2 in the task options.
            var locConvergeList = repository.GetByIDs<location_converge>(c => c.LOC_CONVERGE, shippingContainerList.Where(c => !string.IsNullOrEmpty(c.LOC_CONVERGE)).Select(x => x.LOC_CONVERGE).Distinct().ToList());

            foreach (var shippingContainer in shippingContainerList)
            {
                // An exception for one container is logged and the loop moves on, so it does not
                // block the rest or the final UDF20 update.
                try
                {
                    CheckShippingContainerInfo(shippingContainer);
                    CheckShippingContainerIsAssociateOrder(shippingContainer);

                    var containerShippingDetails = shippingContainerDetailList.Where(x => x.SHIPPING_CONTAINER_ID == shippingContainer.SHIPPING_CONTAINER_ID).ToList();
                    CheckShippingContainerDetailIsEmpty(containerShippingDetails);

                    // Only the first linked order is used even if the details reference several;
                    // the earlier association check guarantees the key exists and the list is not
                    // empty.
                    var shippingOrderId = _containerShippingIdDic[shippingContainer.SHIPPING_CONTAINER_ID].FirstOrDefault();
                    _shippingRelatedData.Register(shippingOrderId);
                    var udf = _shippingRelatedData.GetUdf();

                    var locConverge = locConvergeList.FirstOrDefault(c => c.LOC_CONVERGE == shippingContainer.LOC_CONVERGE);

                    string fromLoc = shippingContainer.LOC_CONVERGE;
                    string toloc = shippingContainer.CUSTOMER_ID + udf?.SO_UDF8;
                    // Defaults describe a direct move from the converge location to CUSTOMER_ID
                    // followed by SO_UDF8, e.g. customer C01 and SO_UDF8 A gives C01A, with task
                    // tag 1 and flag Y; the branches below override them.
                    string taskField = "1";
                    string udf20Flag = "Y";
                    string locUdf2 = locConverge?.LOC_UDF2 ?? null;

                    // Skipped containers get no task and are not added to any UDF20 list.
                    if (!IsGenerateTask(shippingContainer, udf.SO_UDF8))
                        continue;

                    if (shippingContainer.SCONTAINER_UDF20.IsNullOrEmpty())
                    {
                        if (udf8Value.Contains(udf.SO_UDF8))
                        {
                            // Containers are only queued once their device task is created. Their
                            // UDF20 is written in one batch after the loop. A container whose task
                            // creation throws is not flagged.
                            udf20Flag = "Y";
                        }
                        else
                        {
                            // SO_UDF8 is not in udf8Value, so the container goes to the request's
                            // buffer zone instead, tagged 2, and is marked T so a later run can
                            // move it out.
                            toloc = request.BUFFER_ZONE_CODE;
                            taskField = "2";
                            udf20Flag = "T";
                        }
                    }
                    else
                    {
                        // Reached only with a non-empty UDF20, which IsGenerateTask lets through
                        // only for DEVICE_TYPE 10 with UDF20 T and a matching SO_UDF8; the
                        // container now leaves the buffer zone for the customer target, tagged 3,
                        // and is marked Y.
                        taskField = "3";
                        fromLoc = request.BUFFER_ZONE_CODE;

                        udf20Flag = "Y";
                    }

                    // TASK_QTY sums SCONTAINER_QTY over this container's details for the chosen
                    // order, e.g. details of 5 and 3 for it plus 4 for another order give 8; the
                    // UDF settings carry the task tag and the converge location's LOC_UDF1 and
                    // LOC_UDF2.
                    string result = CreateOutboundDeviceTask(
                        new DeviceTaskDTO { ORDER_ID = shippingOrderId, EXTERNAL_ORDER_ID = shippingContainer.SAMPLING_CONTAINER_ID, DEVICE_TYPE = _equipment.EQUIPMENT_CODE, DEVICE_TASK_TYPE = OutBoundDeviceInteractiveTask.Operate.Carry.ToString() }
                        , new List<DeviceTaskDetailDTO> { new DeviceTaskDetailDTO { LPN_ID = shippingContainer.LPN_NO, LOC = fromLoc, TO_LOC = toloc, TASK_QTY = containerShippingDetails.Where(x => x.SHIPPING_ORDER_ID == shippingOrderId).Sum(x => x.SCONTAINER_QTY) } }
                        , new DeviceInteractiveTaskRequestDTO { Operation = OutBoundDeviceInteractiveTask.Operate.DistributionLineNearby.ToString(), Options = new DeviceInteractiveTaskOptions { IsMatchTaskId = true, DetailUdf = new UDFSettingDTO { UDF1 = taskField, UDF2 = locConverge?.LOC_UDF1, UDF3 = locUdf2 } } }
                    );
                    _updateUdf20Dic[udf20Flag].Add(shippingContainer.SHIPPING_CONTAINER_ID);
                    AddLog(C.R($"发货容器{shippingContainer.SHIPPING_CONTAINER_ID}生成设备任务{result}"));
                }
                catch (Exception ex)
                {
                    AddErrorLog(ex.Message);
                }
            }

            // Runs after the loop even when some containers failed, writing flags only for
            // containers whose task was created.
            UpdateShippingContaineUdf();
        }

        #region 私有方法
        /// <summary>
        /// 是否生成任务
        /// </summary>
        /// <param name="shippingContainer"></param>
        /// <param name="udf8"></param>
        /// <returns></returns>
        private bool IsGenerateTask(shipping_container shippingContainer, string udf8)
        {
            // Device type 10 covers both stages: a new container with empty UDF20 always
            // qualifies, and a buffered one marked T qualifies once its SO_UDF8 is in udf8Value.
            // Device type 20 only takes new containers whose SO_UDF8 is already in udf8Value, so
            // it never uses the buffer. Any other type, or UDF20 Y, returns false.
            if (request.DEVICE_TYPE == "10")
            {
                if (shippingContainer.SCONTAINER_UDF20.IsNullOrEmpty() || (shippingContainer.SCONTAINER_UDF20 == "T" && udf8Value.Contains(udf8)))
                {
                    return true;
                }
            }
            else if (request.DEVICE_TYPE == "20")
            {
                if (shippingContainer.SCONTAINER_UDF20.IsNullOrEmpty() && udf8Value.Contains(udf8))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 初始化设备
        /// </summary>
        private void InitEquipment()
        {
            // Picks an equipment record whose type equals the requested DEVICE_TYPE and whose
            // state is 10.
            _equipment = repository.Get<equipment_management>(x => x.EQUIPMENT_TYPE == request.DEVICE_TYPE && x.EQUIPMENT_STATE == "10");
        }
        /// <summary>
        /// 检查设备对象是否为空
        /// </summary>
        private void CheckEquipmentEmtpy()
        {
            if (_equipment == null)
            {
                throw new BusinessException(C.R($"设备类型{request.DEVICE_TYPE}没有匹配到设备"));
            }
        }
        /// <summary>
        /// 更新发货容器单
        /// </summary>
        private void UpdateShippingContaineUdf()
        {
            foreach (var item in _updateUdf20Dic)
            {
                // Empty flag lists are skipped so no update runs with an empty ID filter.
                if (StringHelper.IsEmpty(item.Value))
                    continue;

                // One batch update per flag sets SCONTAINER_UDF20 to the key, Y or T, for every
                // container ID in that list.
                unitOfWorkWarp.BatchUpdate<shipping_container>(new QueryModel
                {
                    Items = new List<ConditionItem> {
                        new ConditionItem
                        {
                            Field = "SHIPPING_CONTAINER_ID",
                            Method = QueryMethod.IncludeAll,
                            Value = item.Value.ToArray()
                        }
                    }
                },
                    x => new shipping_container { SCONTAINER_UDF20 = item.Key });
            }
        }

        /// <summary>
        /// 获取发货容器明细列表
        /// </summary>
        /// <returns></returns>
        private List<shipping_container_detail> GetShippingContainerDetailList()
        {
            // Reads _shippingContaineIds, so that field must already be set when this runs.
            var shippingContainerDetailList = repository.GetQueryableByQuery<shipping_container_detail>(x => _shippingContaineIds.Contains(x.SHIPPING_CONTAINER_ID), true);

            if (shippingContainerDetailList.Count() == 0)
            {
                throw new BusinessException("没有查找到符合条件的发货容器明细");
            }

            var shippingContainerDetailList2 = shippingContainerDetailList.ToList();

            // Maps each container ID to its distinct non-empty order IDs; a container whose
            // details all lack an order ID maps to an empty list and is rejected later, per
            // container.
            _containerShippingIdDic = shippingContainerDetailList2.GroupBy(x => x.SHIPPING_CONTAINER_ID).ToDictionary(x => x.Key, y => y.Where(x => x.SHIPPING_ORDER_ID.IsNotNullOrEmpty()).Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList());

            var shippingOrderIds = _containerShippingIdDic.SelectMany(x => x.Value).ToList();
            // Throws only when no container has any order; the same order ID can appear more than
            // once across containers.
            if (StringHelper.IsEmpty(shippingOrderIds))
            {
                throw new BusinessException(C.R($"没有查找到发货容器明细对应的出库单"));
            }
            // Fills the cache for all order IDs at once, with an empty shipping_udf list and null
            // for the other arguments, before the loop calls Register and GetUdf.
            _shippingRelatedData.Fill(shippingOrderIds, null, null, null, null, null, null, new List<shipping_udf>(), null, null, null, null, null, null, null, null, null, null, null);

            return shippingContainerDetailList2;
        }
        /// <summary>
        /// 检查发货容器信息
        /// </summary>
        /// <param name="shippingContainer"></param>
        private void CheckShippingContainerInfo(shipping_container shippingContainer)
        {
            // These checks guard the fields used to build the task: the pallet number becomes
            // LPN_ID, the converge location is the source and lookup key, and the customer ID
            // prefixes the target.
            if (shippingContainer.LPN_NO.IsNullOrEmpty())
            {
                throw new BusinessException(C.R($"发货容器{shippingContainer.SHIPPING_CONTAINER_ID}托盘号为空"));
            }
            if (shippingContainer.LOC_CONVERGE.IsNullOrEmpty())
            {
                throw new BusinessException(C.R($"发货容器{shippingContainer.SHIPPING_CONTAINER_ID}集货位为空"));
            }
            if (shippingContainer.CUSTOMER_ID.IsNullOrEmpty())
            {
                throw new BusinessException(C.R($"发货容器{shippingContainer.SHIPPING_CONTAINER_ID}客户ID为空"));
            }
        }
        /// <summary>
        /// 检查发货容器是否为空
        /// </summary>
        /// <param name="shippingContainerList"></param>
        private void CheckShippingContainerIsEmpty(List<shipping_container> shippingContainerList)
        {
            if (StringHelper.IsEmpty(shippingContainerList))
            {
                throw new BusinessException("没有查找到符合条件的发货容器");
            }
        }
        /// <summary>
        /// 检查发货容器明细是否为空
        /// </summary>
        /// <param name="shippingContainerDetailList"></param>
        private void CheckShippingContainerDetailIsEmpty(List<shipping_container_detail> shippingContainerDetailList)
        {
            if (StringHelper.IsEmpty(shippingContainerDetailList))
            {
                throw new BusinessException("没有查找到符合条件的发货容器明细");
            }
        }
        /// <summary>
        /// 检查发货容器关联的出库单
        /// </summary>
        /// <param name="shippingContainer"></param>
        private void CheckShippingContainerIsAssociateOrder(shipping_container shippingContainer)
        {
            // Throws when the container has no details or none with an order ID, which also keeps
            // the dictionary access in Handle from failing.
            if (!_containerShippingIdDic.ContainsKey(shippingContainer.SHIPPING_CONTAINER_ID) || StringHelper.IsEmpty(_containerShippingIdDic[shippingContainer.SHIPPING_CONTAINER_ID]))
            {
                throw new BusinessException(C.R($"发货容器{shippingContainer.SHIPPING_CONTAINER_ID}没有关联的出库单"));
            }
        }
        #endregion
    }
}
