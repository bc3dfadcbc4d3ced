/*
 * Handles a completed vehicle move in the WMS module. The matcher accepts a task only when it is
 * MoveComplete, its TASK_TYPE is VehicleMove and its MODULE is WMS, and then builds the event. The
 * event runs the inherited LPN case handling, loads asset containers whose CONTAINER_ID is in
 * lpnNos, and sets each one's CONTAINER_LOCATION to the TO_LOC of the task detail for that LPN.
 * Its shipping container lookup keeps only Open, PartialPicking and PickingPlaced containers.
 * Either lookup throws a BusinessException when it finds nothing, which stops Execute before its
 * commit.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    /// <summary>
    /// 容器托盘移动完成后事件
    /// </summary>
    public class LpnCarMoveCompletedEventMatcher : EventMatcher
    {
        /// <summary>
        /// Enum values are compared through their names as strings, which is an exact,
        /// case-sensitive match.
        /// </summary>
        public override Func<EventArgs, bool> IsMatched => args => TheTaskIsCompleted(args)
                                                                   && args.Task.TASK_TYPE == DeviceTaskType.VehicleMove.ToString()
                                                                   && args.Task.MODULE == Module.WMS.ToString();

        public override Func<EventArgs, BaseEvent> BuildEvent => args => new LpnCarMoveCompletedEvent(args);
    }

    /// <summary>
    /// 容器托盘移动完成后事件
    /// </summary>
    public class LpnCarMoveCompletedEvent : LpnCaseMoveCompletedEvent
    {
        public LpnCarMoveCompletedEvent(EventArgs args) : base(args)
        {
        }

        protected override void Handle()
        {
            // Inherited handling runs first; if it throws, no asset container is touched.
            base.Handle();

            // 查询匹配的资产容器
            var assetsManagerContainers = GetAssetsManagerContainers();

            assetsManagerContainers.ForEach(container =>
            {
                // 更新资产容器信息
                AssetsManagerContainerProcess(container);
            });
        }

        /// <summary>
        /// 获取出库容器信息
        /// </summary>
        /// <returns></returns>
        protected override List<shipping_container> GetShippingContainers()
        {
            AddLog($"查询匹配LPN_NO[{string.Join(",", lpnNos)}]状态[开放、部分拣货、拣货]的出库容器");

            // 查询容器绑定的出库容器信息（状态为“开放、部分拣货、拣货”）
            var statusList = new List<int?> { (int)ShippingContainerStatus.Open, (int)ShippingContainerStatus.PartialPicking, (int)ShippingContainerStatus.PickingPlaced };
            // A container must match both an LPN in lpnNos and one of the three statuses; a
            // matching LPN in any other status is ignored.
            var shippingContainers = dbContext.shipping_container.Where(containers => lpnNos.Contains(containers.LPN_NO) && statusList.Contains(containers.STATUS)).ToList();

            if (!shippingContainers.Any())
            {
                throw new BusinessException("没有找到匹配的出库容器");
            }

            AddLog($"查找到匹配的出库容器[{string.Join(",", shippingContainers.Select(x => x.SHIPPING_CONTAINER_ID))}]");

            return shippingContainers;
        }

        protected virtual List<container> GetAssetsManagerContainers()
        {
            AddLog($"查询任务明细中LPN_NO[{string.Join(",", lpnNos)}]匹配的资产容器");

            // lpnNos is compared with CONTAINER_ID here, so an asset container is found when its
            // own ID equals an LPN number.
            var assetsManagerContainers = dbContext.container.Where(assetsManagerContainer => lpnNos.Contains(assetsManagerContainer.CONTAINER_ID)).ToList();
            if (!assetsManagerContainers.Any())
            {
                throw new BusinessException("没有找到匹配的资产容器");
            }

            var assetsManagerContainerLpnNos = assetsManagerContainers.Select(c => c.CONTAINER_ID).ToList();

            AddLog($"查询到匹配的资产容器[{string.Join(",", assetsManagerContainerLpnNos)}]");
            return assetsManagerContainers;
        }

        protected virtual void AssetsManagerContainerProcess(container assetsManagerContainer)
        {
            // When several details share this LPN_ID, the first one's TO_LOC is used.
            string location = task.Details.FirstOrDefault(d => d.LPN_ID == assetsManagerContainer.CONTAINER_ID).TO_LOC;
            AddLog($"更新资产容器[{assetsManagerContainer.CONTAINER_ID}]位置数据[{assetsManagerContainer.CONTAINER_LOCATION} -> {location}]");

            assetsManagerContainer.CONTAINER_LOCATION = location;

            CommonMethod.AutoFillModelData(assetsManagerContainer, unityContainer);
        }
    }
}
