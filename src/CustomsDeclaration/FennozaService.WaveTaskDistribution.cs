/*
 * Validates a comma-separated list of wave IDs, gives each order-UDF row of those waves a
 * sowing-wall code, and marks the waves as dispatched. It then sends device tasks through a
 * freshly reset Lpn station each time. First it sends one Pick task per location group, covering
 * the pick lines whose locations belong to that group. Then it sends one CallOut task per shipping
 * order, moving a container in initial load status to an empty CacheWall location in the zone
 * taken from that order's sowing-wall code. Entity edits made along the way are left for the
 * single Commit at the end, which runs only if every check and send succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Other.TransferInfo;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.DTO.Validation.LocationSpace;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class FennozaService : BaseService
    {
        /// <summary>
        /// 开始
        /// </summary>
        /// <param name="waveIds"></param>
        public void WaveTaskDistribution(string waveIds)
        {
            // Pairs with the Commit at the end of the method; each BusinessException below leaves
            // the method before that Commit is reached.
            SetProhibitCommit();

            // Empty segments are dropped, so "A,,B," yields ["A","B"], while an empty or
            // comma-only string yields no keys and is rejected.
            var keys = waveIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (keys.Count == 0)
            {
                throw new BusinessException("请选择波次单");
            }

            //波次
            var waves = repo.GetByIDsAsync<wave>(x => x.WAVE_ID, keys).Result;
            // Every selected wave must carry status code "20"; one wave with another code fails
            // the whole call.
            if (waves.Any(c => c.WAVE_STATUS_SC != "20"))
            {
                throw new BusinessException("所选波次单必须是分配状态");
            }
            // WAVE_UDF1 is set to "Y" further down, so any wave that already has a value here is
            // refused to avoid sending the same tasks twice.
            if (waves.Any(c => !string.IsNullOrEmpty(c.WAVE_UDF1)))
            {
                throw new BusinessException("任务已经下发，请不要重复下发");
            }
            //波次对应订单
            var shippingOrderIds = repo.GetByQuery<wave_detail>(c => keys.Contains(c.WAVE_ID))
                .Select(c => c.SHIPPING_ORDER_ID).ToList();
            //获取订单信息
            var soUdf = repo.GetByQuery<shipping_udf>(c => shippingOrderIds.Contains(c.SHIPPING_ORDER_ID));
            // Rows are looked up by the shipping orders found in wave_detail; if none match, there
            // is nothing to assign or send.
            if (soUdf.Count == 0)
            {
                throw new BusinessException("未匹配到波次明细");
            }
            //播种墙码
            var tb = new SysCodeSetting("PLT", unity).Details.OrderBy(c => c.SEQ_NO).ToList();
            // Codes are sorted by SEQ_NO and matched to soUdf rows by position. For example, 3
            // rows with codes C1..C5 receive C1, C2 and C3; more rows than codes is refused.
            if (soUdf.Count > tb.Count)
            {
                throw new BusinessException("波次明细数量大于播种墙数量");
            }
            for (int i = 0; i < soUdf.Count; i++)
            {
                soUdf[i].SO_UDF35 = tb[i].SYS_CODE;
            }
            // Marks each wave as dispatched and stamps WAVE_UDF2 with the current local time,
            // formatted by the current culture.
            waves.ForEach(c =>
            {
                c.WAVE_UDF1 = "Y";
                c.WAVE_UDF2 = DateTime.Now.ToString();
                AutoFillModelData(c);
            });
            #region 拣货任务 
            //波次明细-拣货
            var shippingPickLists = repo.GetByQueryAsync<v_shipping_pick_list>(x => keys.Contains(x.WAVE_ID)).Result;
            //可用容器需要的货位
            var locList = shippingPickLists.Where(x => !string.IsNullOrWhiteSpace(x.LOC)).Select(x => x.LOC).Distinct().ToList();
            //货位及其货位组
            var locGroupInfoList = repo.GetQueryableByQuery<location>(x => locList.Contains(x.LOC))
                .Select(x => new
                {
                    x.LOC_GROUP,
                    x.LOC
                }).ToList();
            //要分配的可用容器对应的货位组
            var locGroupList = locGroupInfoList.Select(x => x.LOC_GROUP).Distinct().ToList();
            // Pick lines whose LOC has no location row fall out of the grouping; only an empty
            // group list as a whole is rejected.
            if (!locGroupList.Any())
            {
                throw new BusinessException("分配明细货位没有对应的货位组数据");
            }
            // One Pick task per location group. Each detail line carries the group rather than the
            // single location as LOC, and the order's SO_UDF34 as TO_LOC.
            foreach (var locGroup in locGroupList)
            {
                var currentLocList = locGroupInfoList.Where(x => x.LOC_GROUP == locGroup).Select(x => x.LOC).ToList();
                if (currentLocList.Any())
                {
                    // Lines are selected by membership in this group's locations, so a line
                    // appears in exactly the task of its location's group.
                    var currentTaskDetailList = shippingPickLists.Where(x => currentLocList.Contains(x.LOC)).ToList();
                    if (currentTaskDetailList.Any())
                    {

                        List<DeviceLpnTaskDetailDTO> taskDetailList = currentTaskDetailList.Select(x => new DeviceLpnTaskDetailDTO()
                        {
                            OWNER_ID = x.OWNER_ID,
                            SKU_ID = x.SKU_ID,
                            SKU_NAME = x.SKU_NAME,
                            TASK_QTY = x.ALLOCATED_QTY,
                            LOC = locGroup,
                            TO_LOC = soUdf.FirstOrDefault(n => n.SHIPPING_ORDER_ID == x.SHIPPING_ORDER_ID).SO_UDF34,
                            ORDER_ID = x.SHIPPING_ORDER_ID,
                            DETAIL_LINE_ID = x.ORDER_LINE_ID,
                            DETAIL_ID = x.PICK_ID
                        }).ToList();
                        //设备状态检查-PDA找货、拣货、回传
                        var equipment = GetEquipmentManagement("20");
                        // The equipment check, station resolution and reset repeat for every
                        // group, so each send starts from a station prepared only for that task.
                        CheckEquipmentManagement(equipment);
                        var station = unity.Resolve<DeviceInteractiveTaskBase>(Module.Lpn.ToString());
                        //初始化
                        station.ResetToForNewTask();
                        //注册
                        station.RegisterTaskInfo(LpnDeviceInteractiveTask.Operate.Pick.ToString(),
                                                 new DeviceInteractiveTaskOptions { IsMatchTaskId = true });
                        station.SetDeviceInfo(string.Empty, equipment);
                        station.SendTask(LpnDeviceInteractiveTask.Operate.Pick.ToString(),
                                        new DeviceLpnTaskDTO(),
                                        taskDetailList);
                        // A blank DeviceInteractiveTaskId after SendTask counts as a failed send.
                        // It stops the remaining groups and skips the final Commit.
                        if (string.IsNullOrWhiteSpace(station.DeviceInteractiveTaskId))
                        {
                            throw new BusinessException("发送AGV搬运任务失败");
                        }
                    }
                }
            }
            #endregion

            #region 取保温箱
            //分配保温箱
            var containerList = dataContext.container.Join(dataContext.locations,
                container => container.CONTAINER_ID,
                location => location.LOCATION_UDF1,
                (container, location) => new { container, location })
               .Where(container => container.container.CONTAINER_LOAD_STATUS_SC == ContainerLoadStatus.初始.OrdinalCode()
               && !string.IsNullOrWhiteSpace(container.location.LOCATION_UDF1))
               .OrderBy(container => container.location.LOC)
               .Select(container => new { Container = container.container, Location = container.location }).ToList();

            // The container list pairs each container with the location whose LOCATION_UDF1 holds
            // its CONTAINER_ID. It is limited to initial load status and ordered by LOC, so
            // containers are handed out in location order.
            if (!containerList.Any()) {
                throw new BusinessException("没有可用的资产容器");
            }

            // One container is needed per entry in shippingOrderIds; that list comes straight from
            // wave_detail, so every entry counts, including any repeats.
            if (containerList.Count < shippingOrderIds.Count)
            {
                throw new BusinessException("资产容器数量不足");
            }

            //空容器的货位
            var locationList = repo.GetByQueryAsync<location>(x => x.LOC_USAGE_SC == "CacheWall"
                                                                   && x.STATUS == LocationStatus.空.Code(),
                                                              true)
                                    .Result.OrderBy(x => x.LOC).ToList();
            //循环取保温箱
            foreach (var shippingOrderId in shippingOrderIds)
            {
                // Each chosen container is switched to the sowing status in memory, so this
                // FirstOrDefault skips it on later iterations and every order gets the next unused
                // container.
                var container = containerList.FirstOrDefault(x => x.Container.CONTAINER_LOAD_STATUS_SC == ContainerLoadStatus.初始.OrdinalCode());
                if (container == null) {
                    throw new BusinessException("资产容器数量不足");
                }
                //容器状态为播种中
                container.Container.CONTAINER_LOAD_STATUS_SC = ContainerLoadStatus.播种中.OrdinalCode();
                //容器自动填充基础信息
                AutoFillModelData(container);
                // The first character of the order's sowing-wall code is used as the zone ID; for
                // example, a code "B07" selects zone "B".
                var tw = soUdf.FirstOrDefault(x => x.SHIPPING_ORDER_ID == shippingOrderId).SO_UDF35;
                string sowingWallZoneId = tw[0].ToString();
                // locationList holds empty CacheWall locations ordered by LOC and is fetched once.
                // Marking the chosen one as in use below makes the next order in the same zone
                // take the following location.
                var location = locationList.FirstOrDefault(x => x.ZONE_ID == sowingWallZoneId && x.STATUS == LocationStatus.空.Code());

                if (location == null)
                {
                    throw new BusinessException("没有找到储区[" + sowingWallZoneId + "]下状态为[" + LocationStatus.空.Description() + "]的货位");
                }
                location.STATUS = LocationStatus.在用.Code();
                //货位自动填充基础信息
                AutoFillModelData(location);

                //单据明细
                var taskDetail = new List<DeviceLpnTaskDetailDTO>() { new DeviceLpnTaskDetailDTO {
                    // The carry runs from the container's current location group to the chosen
                    // cache-wall location, tagged with the shipping order.
                    LOC = container.Location.LOC_GROUP, TO_LOC = location.LOC, ORDER_ID = shippingOrderId
                } };
                #region 发送Agv任务

                //设备状态检查-PDA找货、拣货、回传
                var equipment = GetEquipmentManagement("20");
                CheckEquipmentManagement(equipment);
                // As in the pick section, each CallOut send gets a newly resolved, reset station.
                var station = unity.Resolve<DeviceInteractiveTaskBase>(Module.Lpn.ToString());
                //初始化
                station.ResetToForNewTask();
                //注册
                station.RegisterTaskInfo(LpnDeviceInteractiveTask.Operate.CallOut.ToString(),
                                            new DeviceInteractiveTaskOptions
                                            {
                                                IsMatchTaskId = true,
                                                Udf = new UDFSettingDTO()
                                                {
                                                    UDF1 = "保温箱"
                                                },
                                                DetailUdf = new UDFSettingDTO()
                                                {
                                                    UDF1 = container.Container.CONTAINER_ID
                                                }
                                            });
                station.SetDeviceInfo(string.Empty, equipment);
                station.SendTask(LpnDeviceInteractiveTask.Operate.CallOut.ToString(),
                                new DeviceLpnTaskDTO(),
                                taskDetail);
                // A failed send stops the loop here. Containers and locations already reserved in
                // memory for earlier orders are then not committed.
                if (string.IsNullOrWhiteSpace(station.DeviceInteractiveTaskId))
                {
                    throw new BusinessException("发送保温箱AGV搬运任务失败");
                }
                //继续循环前确认发送成功
                #endregion
            }
            #endregion
            // Reached only after every pick and call-out task has returned a task ID, and persists
            // the wave, order-UDF, container and location changes together.
            Commit();
        }
    }
}
