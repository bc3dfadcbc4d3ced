/*
 * Assigns asset containers and cache-wall slots to the shipping orders of a dispatched wave, then
 * sends one device transport task per order. WavePickChangeCase first checks the wave and its
 * orders through repo. It then loads waiting containers through dataContext. For each order it
 * marks one container occupied and one slot locked, so later orders pass over both. Container
 * updates are staged on unitOfWorkWrap, and tasks go through a handler resolved from unity. Commit
 * runs only after every order's task was sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class FennozaService : BaseService
    {
        /// <summary>
        /// Container used to resolve the device task handler by module name.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        /// <summary>
        /// Queried directly for the container and location join.
        /// </summary>
        private scmwmsContext dataContext;
        /// <summary>
        /// Holds the container status updates until Commit.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        
        
        public void WavePickChangeCase(string waveId, List<string> shippingOrderIdList)
        {
            // Paired with the Commit at the end; any exception thrown below exits before that
            // Commit is reached.
            SetProhibitCommit();
            
            var wave = repo.GetAsync<wave>(c => c.WAVE_ID == waveId).Result;
            if (wave == null)
            {
                throw new BusinessException("没有找到波次单");
            }
            // Only waves whose WAVE_UDF1 is "Y" are accepted.
            if (!"Y".Equals(wave.WAVE_UDF1))
            {
                throw new BusinessException("当前波次单还未下发任务");
            }
            // Distinct collapses orders that have several detail rows to one id each.
            var soh = repo.GetQueryableByQuery<wave_detail>(x => x.WAVE_ID == waveId && shippingOrderIdList.Contains(x.SHIPPING_ORDER_ID)).Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            // An empty input list matches no rows and fails here.
            if (!soh.Any())
            {
                throw new BusinessException("没有找到匹配的波次明细");
            }
            // Every requested order must belong to the wave; any id missing from the details is
            // listed in the error.
            var notExists = shippingOrderIdList.Except(soh).ToList();
            if (notExists.Any())
            {
                throw new BusinessException($"出库单[{string.Join(',', notExists)}]不存在于当前波次单中");
            }

            #region 预算
            
            // Waiting containers are paired with the location whose LOCATION_UDF1 holds their ID,
            // and ordered by LOC so the lowest location is used first.
            var ctnAndLocList = (
                from container in dataContext.container
                join location in dataContext.locations on container.CONTAINER_ID equals location.LOCATION_UDF1
                where container.CONTAINER_LOAD_STATUS_SC == ContainerLoadStatus.WaitingForCheck.OrdinalCode()
                      && !string.IsNullOrWhiteSpace(location.LOCATION_UDF1)
                orderby location.LOC
                select new { container, location }).ToList();
            if (!ctnAndLocList.Any())
            {
                throw new BusinessException("没有可用的资产容器");
            }
            // The count includes duplicate ids in the input, so 3 ids against 2 containers fail
            // here.
            if (ctnAndLocList.Count < shippingOrderIdList.Count)
            {
                throw new BusinessException("资产容器数量不足");
            }
            
            var emptyLocList = repo.GetByQueryAsync<location>(x => x.LOC_USAGE_SC == "CacheWall" && x.STATUS == LocationStatus.Empty.Code()).Result
                .OrderBy(x => x.LOC)
                .ToList();
            
            var wcsxlzqInfoList = repo.GetQueryableByQuery<shipping_udf>(x => shippingOrderIdList.Contains(x.SHIPPING_ORDER_ID))
                .Select(x => new { x.SHIPPING_ORDER_ID, x.SO_UDF35 })
                .ToList();

            #endregion

            foreach (var shippingOrderId in shippingOrderIdList)
            {
                var ctnAndLoc = ctnAndLocList.FirstOrDefault(x => x.container.CONTAINER_LOAD_STATUS_SC == ContainerLoadStatus.WaitingForCheck.OrdinalCode());
                if (ctnAndLoc == null)
                {
                    throw new BusinessException("资产容器数量不足");
                }
                ctnAndLoc.container.CONTAINER_LOAD_STATUS_SC = ContainerLoadStatus.Occupy.OrdinalCode();
                AutoFillModelData(ctnAndLoc.container);
                unitOfWorkWrap.Update(ctnAndLoc.container);
                
                // The zone is the first character of the order's SO_UDF35, so "B12" selects zone
                // "B".
                var sowingWallZoneId = wcsxlzqInfoList.FirstOrDefault(x => x.SHIPPING_ORDER_ID == shippingOrderId).SO_UDF35[0].ToString();
                // Setting the slot to Locked below makes later orders in the same zone skip it.
                var chooseLoc = emptyLocList.FirstOrDefault(x => x.ZONE_ID == sowingWallZoneId && x.STATUS == LocationStatus.Empty.Code());
                if (chooseLoc == null)
                {
                    throw new BusinessException($"没有找到储区[{sowingWallZoneId}]下状态为[{LocationStatus.Empty.Description()}]的货位");
                }
                chooseLoc.STATUS = LocationStatus.Locked.Code();
                AutoFillModelData(chooseLoc);
                
                var parameterList = new List<DeviceLpnTaskDetailDTO>()
                {
                    new DeviceLpnTaskDetailDTO()
                    {
                        // The move starts at the container's location group and ends at the locked
                        // cache-wall slot.
                        LOC = ctnAndLoc.location.LOC_GROUP,
                        TO_LOC = chooseLoc.LOC,
                        ORDER_ID = shippingOrderId
                    }
                };
                // 进行保温箱AGV搬运
                var equipmentManagement = GetEquipmentManagement("20");
                CheckEquipmentManagement(equipmentManagement);
                var taskBase = unity.Resolve<DeviceInteractiveTaskBase>(Module.Loop.ToString());
                // Clears earlier task state before this order's task is registered.
                taskBase.ResetToForNewTask();
                taskBase.RegisterTaskInfo(LpnDeviceInteractiveTask.Operate.CallOut.ToString(),
                    new DeviceInteractiveTaskOptions()
                    {
                        IsMatchTaskId = true,
                        Udf = new UDFSettingDTO() { UDF1 = "保温箱" },
                        DetailUdf = new UDFSettingDTO() { UDF1 = ctnAndLoc.container.CONTAINER_ID }
                    });
                taskBase.SetDeviceInfo(string.Empty, equipmentManagement);
                taskBase.SendTask(LpnDeviceInteractiveTask.Operate.CallOut.ToString(), new DeviceLpnTaskDTO(), parameterList);
                // An empty task id counts as a failed send, and the throw skips the final Commit.
                if (string.IsNullOrWhiteSpace(taskBase.DeviceInteractiveTaskId))
                {
                    throw new BusinessException("发送保温箱AGV搬运任务失败");
                }
                
            }

            Commit();
        }
    }
}
