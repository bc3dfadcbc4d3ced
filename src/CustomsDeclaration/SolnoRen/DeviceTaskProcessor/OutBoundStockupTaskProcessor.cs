/*
 * Decides whether an outbound stockup task needs a follow-up call-out, and if so runs it around
 * the normal processing. The follow-up is needed only when the first detail's SKU is a
 * whole-pallet item, its location is a storage location and the task has a shipping port. When it
 * is needed, Init reserves an empty location and its container, and Execute creates a call-out LPN
 * device task to the shipping port. Execute also points the picked processor's target inventory
 * key at that container before the base execution runs. AfterExecute then runs pick-complete
 * handling. IsHaveOtherProcess must be settled before Init, because Init and every later step
 * branch on it.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Common;
using SCM.Contract.Log.Enum;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.BaseData;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Constant.Biz;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.LPNDeviceInteractiveTask;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor;
using SCM.WMS7.Service.Device;
using SCM.WMS7.Service.Division;
using SCM.WMS7.Service.Location;
using SCM.WMS7.Service.Order;
using SCM.WMS7.Service.ServiceBus;
using SCM.WMS7.Service.Task;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static SCM.WMS7.Service.Common.DeviceInteractiveTask.LpnDeviceInteractiveTask;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskProcessor
{
    /// <summary>
    /// 出库排单器
    /// </summary>
    public partial class OutBoundStockupTaskProcessor : BaseTaskProcessor
    {
        /// <summary>
        /// Repository used here to find the container whose CONTAINER_UDF1 holds the empty location
        /// code.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;

        /// <summary>
        /// 呼叫出库任务ID
        /// </summary>
        private string _callOutTaskId;

        /// <summary>
        /// 空货位
        /// </summary>
        protected string EmptyLoc { get; private set; }

        /// <summary>
        /// 货位容器
        /// </summary>
        protected container Container { get; private set; }

        /// <summary>
        /// 是否具备后续操，true具备呼叫出库，false 直接执行拣货
        /// </summary>
        public bool IsHaveOtherProcess { get; private set; }

        /// <summary>
        /// 初始化后续操作所依赖的数据：空货位、空托盘容器
        /// </summary>
        private void Init()
        {
            // When the flag is false, EmptyLoc and Container stay null, and no method that
            // dereferences Container may run.
            if (IsHaveOtherProcess)
            {
                EmptyLoc = GetEmptyLoc();
                // The container is matched by CONTAINER_UDF1 equal to the empty location, so
                // Execute can use CONTAINER_UDF1 as the call-out source location.
                Container = _repo.Get<SCM.WMS7.Model.Models.container>(x => x.CONTAINER_UDF1 == EmptyLoc, true);
                // Stops initialization with a BusinessException when no container matches, so
                // Container is never null on the call-out path.
                CheckContainerIsExit();
            }
        }

        /// <summary>
        /// 检查空货位对应的容器是否存在
        /// </summary>
        private void CheckContainerIsExit()
        {
            if (Container == null)
            {
                throw new BusinessException($"空货位{EmptyLoc}未匹配到对应的容器");
            }
        }

        /// <summary>
        /// 判断是否具备后续操作，具备则返回true
        /// </summary>
        /// <returns></returns>
        private bool DetermineIsHaveOtherProcess()
        {
            // Every check runs and logs its own failure, so one call reports all reasons, and any
            // single failure yields false. For example, a matching SKU, a location usage of
            // "PickLoc" and a set port give false with one log entry.
            var result = true;
            // Only the first detail is checked, and it is dereferenced, so TaskDetails must be
            // non-empty.
            var detail = TaskDetails.FirstOrDefault();
            var sku = _ownerInfo.GetSku(detail.OWNER_ID, detail.SKU_ID);
            // The location must be registered before GetLocation reads it.
            _locRelatedData.Register(detail.LOC);
            var locInfo = _locRelatedData.GetLocation();

            //判断货品的海关代码字段是否为【整托盘物料】
            if (sku?.HS_CODE != "整托盘物料")
            {
                result = false;
                LogEx.LogError($"货品[{sku?.SKU_ID}]海关代码字段值不为{"整托盘物料"}");
            }

            //判断站点是否为存储货位
            if (locInfo?.LOC_USAGE_SC != "StorageLoc")
            {
                result = false;
                LogEx.LogError($"货位[{locInfo?.LOC}]对应货位用途不为存储货位");
            }

            if (Task.SHIPPING_PORT_LOC.IsNullOrEmpty())
            {
                result = false;
                LogEx.LogError($"设备任务{Task.DEVICE_INTERACTIVE_TASK_ID}出库口为空");
            }

            return result;
        }

        /// <summary>
        /// 执行任务 
        /// </summary>
        public override void Execute()
        {
            // On the call-out path, Container must be loaded, and Processor must be an
            // OutboundStockupPickedProcessor for the SetToInvKey call that follows.
            if (IsHaveOtherProcess)
            {
                //呼叫出库交互任务
                var taskDetail = new DeviceLpnTaskDetailDTO()
                {
                    LPN_ID = Container.CONTAINER_ID,
                    LOC = Container.CONTAINER_UDF1,
                    TO_LOC = Task.SHIPPING_PORT_LOC,
                };
                // Creates a call-out task moving the container from its location to the shipping
                // port. UDF7 comes from the first order task data's LPN id, and the returned id is
                // kept in _callOutTaskId.
                _callOutTaskId = _deviceTaskService.CreateLpnDeviceTask(
                        new DeviceLpnTaskDTO()
                        {
                            ORDER_ID = Task.ORDER_ID
                        },
                        new List<DeviceLpnTaskDetailDTO> { taskDetail },
                        new DeviceInteractiveTaskRequestDTO()
                        {
                            Operation = Operate.CallOut.ToString(),
                            Options = new DeviceInteractiveTaskOptions()
                            {
                                DetailUdf = new UDFSettingDTO()
                                {
                                    UDF1 = "CMV003",
                                    UDF2 = "4",
                                    UDF3 = "F",
                                    UDF7 = _taskService.GetOrderTaskDatas().FirstOrDefault().GetLpnId()
                                },
                            }
                        }, false).DeviceInteractiveTaskId;

                (Processor as OutboundStockupPickedProcessor).SetToInvKey(new InvKeyDTO(null, null, Container.CONTAINER_ID, null));
            }

            // The base execution runs on both paths, after any call-out task has been created.
            base.Execute();
        }

        /// <summary>
        /// 执行订单处理之后执行 
        /// </summary>
        public override void AfterExecute()
        {
            if (IsHaveOtherProcess)
            {
                // Pick-complete handling runs only on the call-out path and before the base
                // post-processing.
                PickCompleteProcess();
            }

            base.AfterExecute();
        }

        /// <summary>
        /// 更新货位状态
        /// </summary>
        private void UpdateLocStatus()
        {
            //锁定货位
            _locationService.HoldLoc(new List<string> { EmptyLoc });
        }

        /// <summary>
        /// 更新出库复核表位置字段
        /// </summary>
        private void UpdateStockDetailUdf()
        {
            // The `as` cast gives null unless the order task data is a shipping_stockup_detail
            // array, and ToList then throws ArgumentNullException.
            var objs = _taskService.GetOrderTaskDatas() as shipping_stockup_detail[];
            objs.ToList().ForEach(s =>
            {
                // Each detail records the reserved empty location in SSD_UDF9.
                s.SSD_UDF9 = EmptyLoc;
            });
        }

        /// <summary>
        /// 生成移库单
        /// </summary>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        private InvMoveEditDTO CreateInvMoveEditDTO(string ownerId)
        {
            // The move order carries the shipping port in MOVE_UDF1 and the container id in
            // MOVE_UDF2, so Container must already be loaded.
            return new InvMoveEditDTO
            {
                OWNER_ID = ownerId,
                SKU_OWNER_ID = ownerId,
                MOVE_MODE_SC = "OrderMove",
                MOVE_TYPE_SC = "KNYD",
                IS_ALLOCATE_HOLD_TO_LOC = "Y",
                IS_GENERATE_DEVICE_TASK = "Y",
                MOVE_UDF1 = Task.SHIPPING_PORT_LOC,
                MOVE_UDF2 = Container.CONTAINER_ID
            };
        }
    }
}
