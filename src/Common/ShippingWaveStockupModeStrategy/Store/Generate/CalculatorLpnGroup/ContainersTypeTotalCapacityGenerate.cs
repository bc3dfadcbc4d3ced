/*
 * Picks one container capacity for a customer and a location group, then assigns it to pending
 * packs. Generate loads the customer from the repository and the group's pick route and containers
 * from the location cache, and checks that pick units and package levels overlap. It then
 * intersects the customer's and the route's container codes, keeps entries with positive volume
 * and weight limits, and hands them to GetMinCapacity. CurToPackQtyALLocation runs Generate once
 * and gives every distinct pack the same container. Each failed check throws a BusinessException.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup
{
    // 根据货位组获取料箱类型总容量
    public class ContainersTypeTotalCapacityGenerate : ITotalCapacityGenerate
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private CacheLocationData locData;

        /// <summary>
        /// The work context, its repository and location cache.
        /// </summary>
        public ContainersTypeTotalCapacityGenerate(IWmsWorkContext unity)
        {
            this.unity = unity;
            // The repository and location cache are resolved once here and reused by every
            // Generate call.
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.locData = unity.Resolve<CacheLocationData>();
        }

        /// <summary>
        /// The container a pending pack goes into, with that container's capacity.
        /// </summary>
        public class PackContainer
        {
            public string ContainerId { get; set; }

            public CalculatorLpnGroupAbstrator.CapacityInfo CapacityInfo { get; set; }
        }

        /// <summary>
        /// The container each pending pack of one location goes into: the container type the
        /// customer and the location group share with the least capacity (Generate).
        /// </summary>
        public Dictionary<SCM.WMS7.DTO.Other.PackDetailKey, PackContainer> CurToPackQtyALLocation(IWmsWorkContext unity, string customerId, string locGroup, List<SCM.WMS7.DTO.Query.VWaveStockupDetailQueryDTO> toPacks)
        {
            var capacity = Generate(customerId, locGroup);
            var result = new Dictionary<SCM.WMS7.DTO.Other.PackDetailKey, PackContainer>();
            // Generate runs once before the loop, so every pack gets the same container code and
            // the same capacity object. Packs without PackInfo are skipped, and repeated keys
            // collapse through Distinct and the indexer assignment.
            foreach (var pack in toPacks.Where(n => n.PackInfo != null).Select(n => n.PackInfo).Distinct())
            {
                result[pack] = new PackContainer { ContainerId = capacity.CONTAINER_SYS_CODE, CapacityInfo = capacity };
            }
            return result;
        }

        /// <summary>
        /// 生成容量
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="locGroup"></param>
        /// <returns></returns>
        public CalculatorLpnGroupAbstrator.CapacityInfo Generate(string customerId, string locGroup)
        {
            #region 数据检查
            var customer = GetCustomer(customerId);
            if (customer == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("CUSTOMER_ID"), customerId));
            }

            // The route and its containers come from the location cache, not from the repository.
            var locGroupRoute = this.locData.GetLocGroupRoute(locGroup);
            if (locGroupRoute == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("location_pick_route"), locGroup));
            }

            // CUSTOMER.PICK_UNIT不为NULL；location_pick_route.PACKAGE_LEVEL为NULL，匹配不上，会出现容量为0的情况，后续检查处理
            // CUSTOMER.PICK_UNIT与location_pick_route.PACKAGE_LEVEL是否有交集
            if (!string.IsNullOrEmpty(customer.PICK_UNIT) && !string.IsNullOrEmpty(locGroupRoute.PACKAGE_LEVEL))
            {
                // Both comma lists are split without trimming, so values match only as exact
                // strings. PICK_UNIT "EA,CS" and PACKAGE_LEVEL "CS" overlap on "CS", but "EA, CS"
                // would yield " CS" and not match. If either side is empty, the check is skipped.
                if (customer.PICK_UNIT.Split(',').Intersect(locGroupRoute.PACKAGE_LEVEL.Split(',')).Count() == 0)
                {
                    throw new BusinessException(string.Format(C.R("{0}在{1}[{2}][{3}]和{4}[{5}][{6}]没有交集"),
                                             C.R("PICK_UNIT"), C.R("CUSTOMER_ID"), customer.CUSTOMER_ID, customer.PICK_UNIT,
                                             C.R("LOC_GROUP"), locGroup, locGroupRoute.PACKAGE_LEVEL));
                }
            }

            // VOLUME_LIMIT and WEIGHT_LIMIT become Volume and Weight, and the container code is
            // kept so the chosen entry can name its container.
            var customerContainers = GetCustomerContainers(customerId).Select(n => new CalculatorLpnGroupAbstrator.CapacityInfo { Volume = n.VOLUME_LIMIT, Weight = n.WEIGHT_LIMIT, CONTAINER_SYS_CODE = n.CONTAINER_SYS_CODE }).ToList();
            if (customerContainers.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在容器类型"), C.R("CUSTOMER_ID"), customer.CUSTOMER_ID));
            }
            var locRouteContainers = this.locData.GetLocGroupRouteContainers(locGroup).Select(n => new CalculatorLpnGroupAbstrator.CapacityInfo { Volume = n.VOLUME_LIMIT, Weight = n.WEIGHT_LIMIT, CONTAINER_SYS_CODE = n.CONTAINER_SYS_CODE }).ToList();
            if (locRouteContainers.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在容器类型"), C.R("location_pick_route"), locGroupRoute.PICK_ROUTE_ID));
            }

            // 找交集，客户的容器类型和货位组里的容器类型
            var intersectContainerSysCode = customerContainers.Select(n => n.CONTAINER_SYS_CODE).Intersect(locRouteContainers.Select(n => n.CONTAINER_SYS_CODE)).ToList();
            if (intersectContainerSysCode.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]和{2}[{3}]不存在交集"), C.R("CUSTOMER_ID"), customer.CUSTOMER_ID, C.R("location_pick_route"), locGroupRoute.PICK_ROUTE_ID));
            }
            // 取出交集容器类型的容量
            var capacityInfos = customerContainers.Where(n => intersectContainerSysCode.Contains(n.CONTAINER_SYS_CODE) && n.Volume > 0 && n.Weight > 0).ToList();
            // Entries from both lists are kept, so one container code can appear twice: once with
            // the customer's limits and once with the route's. GetMinCapacity chooses among all of
            // them. Limits of zero or less are dropped, and if nothing survives, the error below
            // is thrown.
            capacityInfos.AddRange(locRouteContainers.Where(n => intersectContainerSysCode.Contains(n.CONTAINER_SYS_CODE) && n.Volume > 0 && n.Weight > 0));
            if (capacityInfos.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在有效的容器类型"), C.R("CUSTOMER_ID"), customer.CUSTOMER_ID));
            }

            #endregion


            // capacityInfos is non-empty here, which GetMinCapacity needs because it calls First
            // without a guard.
            return this.GetMinCapacity(capacityInfos);
        }
        /// <summary>
        /// 取最小容量
        /// </summary>
        /// <param name="capacityInfos"></param>
        /// <returns></returns>
        private CalculatorLpnGroupAbstrator.CapacityInfo GetMinCapacity(List<CalculatorLpnGroupAbstrator.CapacityInfo> capacityInfos)
        {
            if (capacityInfos.Count == 1)
            {
                return capacityInfos.First();
            }
            // 排序，找出体积权重最小值
            var volumeAsc = capacityInfos.OrderBy(n => n.Volume);
            var weightAsc = capacityInfos.OrderBy(n => n.Weight);

            var vMin = volumeAsc.First();
            var vMax = volumeAsc.Last();
            var wMin = weightAsc.First();
            var wMax = weightAsc.Last();

            // 如果体积都相等，取重量最小
            if (vMin.Volume == vMax.Volume)
            {
                return wMin;
            }
            // 如果重量都相等，取体积最小
            if (wMin.Weight == wMax.Weight)
            {
                return vMin;
            }

            // 排序后的vMin.Volume肯定<=wMin.Volume

            // vMin.Volume < wMin.Weight，取vMin
            if (vMin.Volume < wMin.Weight)
            {
                return vMin;
            }
            // vMin.Volume > wMin.Weight，wMin.Weight已经是最小的了，肯定<=vMax.Volume，所以取wMin
            else if (vMin.Volume > wMin.Weight)
            {
                return wMin;
            }
            // vMin.Volume = wMin.Weight，

            // 如果vMin.Weight <= wMax.Volume，取vMin
            else if (vMin.Weight <= wMax.Volume)
            {
                return vMin;
            }
            // 否则取wMax
            else
            {
                return wMax;
            }
        }
        /// <summary>
        /// 取最大容量
        /// </summary>
        /// <param name="capacityInfos"></param>
        /// <returns></returns>
        private CalculatorLpnGroupAbstrator.CapacityInfo GetMaxCapacity(List<CalculatorLpnGroupAbstrator.CapacityInfo> capacityInfos)
        {
            if (capacityInfos.Count == 1)
            {
                return capacityInfos.First();
            }
            // 排序，找出体积权重最大值
            var volumeMax = capacityInfos.OrderByDescending(n => n.Volume).First();
            var weightMax = capacityInfos.OrderByDescending(n => n.Weight).First();
            if (volumeMax.Volume > weightMax.Weight)
            {
                return volumeMax;
            }
            if (volumeMax.Volume < weightMax.Weight)
            {
                return weightMax;
            }
            if (volumeMax.Weight >= weightMax.Volume)
            {
                return volumeMax;
            }
            return weightMax;
        }

        private customer GetCustomer(string customerId)
        {
            return this.repo.GetByID<customer>(customerId);
        }

        private List<customer_container> GetCustomerContainers(string customerId)
        {
            // Customer containers come from the repository, filtered by CUSTOMER_ID. An empty
            // result makes Generate throw.
            return this.repo.GetByQuery<customer_container>(n => n.CUSTOMER_ID == customerId, true);
        }
    }
}
