/*
 * Moves an LPN's location when a device interactive task starts, completes or is cancelled. A
 * fixed table built in the constructor maps each supported task type to a start location and a
 * completion location. The task type is parsed from the DEVICE_TASK_TYPE text. An empty,
 * unparsable or unmapped type makes Start, Complete and Cancel do nothing. Complete acts only on
 * tasks whose EXECUTE_STATUS is the Completed ordinal. Cancel always sends a mapped task's LPN to
 * InBoundContainerStorageLocation. Every update re-initialises the shared lpnService with the LPN
 * id and then sets the location.
 */
using Quantum.FrameWorkCore.Utils;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.LogExtend;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AdditionProcessor.LpnProcessor
{
    public class DeviceLpnProcessor : IDeviceLpnProcessor
    {
        #region Filed

        private ILpnService lpnService;

        /// <summary>
        /// 拣货/盘点LPN位置映射关系
        /// </summary>
        private Dictionary<DeviceDetailTaskType, LpnLocationStatus> lpnLocations;
        #endregion

        #region Prop

        /// <summary>
        /// 是否为新LPN
        /// </summary>
        public bool IsUdfLpn { get; set; }

        #endregion

        #region Ctor

        public DeviceLpnProcessor(ILpnService lpnService)
        {
            this.lpnService = lpnService;
            // The table is filled once per instance and only read afterwards. Only the two task
            // types added here have any effect.
            InitLpnLocations();
        }

        #endregion

        #region Private

        private void InitLpnLocations()
        {
            lpnLocations = new Dictionary<DeviceDetailTaskType, LpnLocationStatus>();
            // For a pick task, the LPN is moved to OutBoundPickShipmentTask when the task starts
            // and to InBoundContainerStorageLocation when it completes.
            lpnLocations.Add(DeviceDetailTaskType.PickTask, new LpnLocationStatus
            {
                Start = LpnLocationNew.OutBoundPickShipmentTask,
                Complete = LpnLocationNew.InBoundContainerStorageLocation
            });
            // For a stocktaking task, the LPN is moved to StockTakingTask when the task starts and
            // to SingleStockAdd when it completes.
            lpnLocations.Add(DeviceDetailTaskType.StockTakingTask, new LpnLocationStatus
            {
                Start = LpnLocationNew.StockTakingTask,
                Complete = LpnLocationNew.SingleStockAdd
            });
        }

        #endregion

        #region IDeviceLpnProcessor

        public void Start(device_interactive_task task, string lpnId)
        {
            // Start does not check the execute status, so the start location is applied whenever
            // the task type is mapped.
            SetLpnPosition(lpnId, GetLpnLocationStatus(task), true);
        }

        public void Complete(device_interactive_task task, string lpnId)
        {
            // Any status other than Completed leaves the LPN where it is. This lets the method be
            // called on every status change.
            if (task.EXECUTE_STATUS != DeviceExcuteStatus.Completed.Ordinal())
            {
                return;
            }

            SetLpnPosition(lpnId, GetLpnLocationStatus(task), false);
        }

        public void Cancel(device_interactive_task task, string lpnId)
        {
            // Cancel uses the lookup only to check that the type is supported. For example, a
            // cancelled stocktaking task still sends the LPN to InBoundContainerStorageLocation,
            // not to either of its own locations.
            if (GetLpnLocationStatus(task) == null)
            {
                return;
            }

            SetLpnPosition(lpnId, LpnLocationNew.InBoundContainerStorageLocation);
        }

        #endregion

        #region Private

        private LpnLocationStatus GetLpnLocationStatus(device_interactive_task task)
        {
            if (string.IsNullOrEmpty(task.DEVICE_TASK_TYPE))
            {
                return null;
            }

            // ToEnum gives a nullable value. Text that does not name a DeviceDetailTaskType yields
            // no value.
            DeviceDetailTaskType? deviceTaskType = task.DEVICE_TASK_TYPE.ToEnum<DeviceDetailTaskType>();

            // Types that parse but are not in the table, such as any type other than pick or
            // stocktaking, are treated like an unknown type.
            if (!deviceTaskType.HasValue||!lpnLocations.ContainsKey(deviceTaskType.Value))
            {
                return null;
            }

            return lpnLocations[deviceTaskType.Value];
        }

        private void SetLpnPosition(string lpnId,LpnLocationStatus locationStatus,bool isStart)
        {
            if (locationStatus == null)
            {
                return;
            }

            // The isStart flag selects which of the pair to apply: true gives Start, false gives
            // Complete.
            SetLpnPosition(lpnId, isStart?locationStatus.Start:locationStatus.Complete);
        }

        private void SetLpnPosition(string lpnId,LpnLocationNew lpnlocation)
        {
            // The same lpnService instance is re-initialised for each update, so Init must precede
            // UpdateLocation to target the right LPN.
            lpnService.Init(lpnId);
            lpnService.UpdateLocation(lpnlocation);
        }

        #endregion
        #region Inner
        /// <summary>
        /// LPN在位置信息
        /// </summary>
        private class LpnLocationStatus
        {
            /// <summary>
            /// 开始时适应的LPN占位状态
            /// </summary>
            public LpnLocationNew Start { get; set; }

            /// <summary>
            /// 结束时适应的LPN占位状态
            /// </summary>
            public LpnLocationNew Complete { get; set; }
        }
        #endregion
    }
}
