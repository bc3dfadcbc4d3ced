/*
 * Turns shipping containers whose IS_EDI_SYNC_FLAG is not "Y" into outbound orders. Handle loads
 * those shipping containers, the containers with the same IDs, and the locations whose
 * LOCATION_UDF1 holds those IDs, then checks and caches the locations. It loads the SKUs named by
 * each container's CONTAINER_TYPE and rejects any SKU that has several owner rows. Finally it
 * builds one order per owner with one quantity-1 line per container, creates the orders, marks the
 * containers Shipped and flags the shipping containers "Y". Every check throws a BusinessException
 * before any order is created, and the whole run happens inside the base Execute's commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.Fennoza;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.LocationManage;
namespace SCM.WMS7.Service.CustomsDeclaration.Fennoza.JobService
{
    public partial class IncubatorShippingJobService : BaseJobService<IncubatorShippingDTO>
    {

        private IShippingContainerServiceNew shippingContainerService;

        private IShippingOrderService shippingOrderService;

        private LocationService locService;

        private CacheLocationData locationData;

        /// <summary>Takes the services its fields hold from the work context (nothing set them).</summary>
        public IncubatorShippingJobService(IWmsWorkContext unity) : base(unity)
        {
            shippingContainerService = unity.Resolve<IShippingContainerServiceNew>();
            shippingOrderService = unity.Resolve<IShippingOrderService>();
            locService = unity.Resolve<LocationService>();
            locationData = unity.Resolve<CacheLocationData>();
        }

        /// <summary>
        /// 根据发货容器ID查询容器信息
        /// </summary>
        /// <param name="containerIds"></param>
        /// <returns></returns>
        private List<container> GetContainerList(List<string> containerIds)
        {
            // Keeps only containers whose CONTAINER_ID matches a shipping container ID and that
            // have a CONTAINER_TYPE. Unlike the SKU and location queries, this one has no
            // AsNoTracking, and UpdateContainerInfo later changes these entities and passes them
            // to Update.
            return repo.GetQueryableByQuery<container>(x => containerIds.Contains(x.CONTAINER_ID) && !string.IsNullOrEmpty(x.CONTAINER_TYPE), false).ToList();
        }

        /// <summary>
        /// 根据容器类型查询skuList
        /// </summary>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        private List<sku> GetSkuList(List<string> skuIds)
        {
            // CONTAINER_TYPE values are used as SKU_IDs here. SKU rows without an OWNER_ID are
            // left out, so such a SKU later fails with the "not found" error in
            // GenerateShippingOrderEditDtos.
            return repo.GetQueryableByQuery<sku>(x => skuIds.Contains(x.SKU_ID) && !string.IsNullOrEmpty(x.OWNER_ID), false).AsNoTracking().ToList();
        }

        /// <summary>
        /// 根据发货容器ID查询location信息
        /// </summary>
        /// <param name="shIppingContainerIds"></param>
        /// <returns></returns>
        private List<location> GetLocationList(List<string> shIppingContainerIds)
        {
            // A location belongs to a shipping container when its LOCATION_UDF1 holds that
            // container's ID.
            return repo.GetQueryableByQuery<location>(x => shIppingContainerIds.Contains(x.LOCATION_UDF1), false).AsNoTracking().ToList();
        }

        /// <summary>
        /// 生成sho
        /// </summary>
        /// <param name="skuList"></param>
        /// <param name="containers"></param>
        /// <returns></returns>
        private List<ShippingOrderEditDTO> GenerateShippingOrderEditDtos(List<sku> skuList, List<container> containers)
        {
            // Each container becomes one detail line of quantity 1, using its SKU's owner and the
            // location cached by CheckLoc, so CheckLoc must run first. Lines are then grouped by
            // owner into New orders of type InsulatedOutbound. For example, containers C1 and C2
            // of SKU S (owner O1) and C3 of SKU T (owner O2) give two orders: O1 with two lines
            // and O2 with one. A missing SKU or location throws when ToList runs, before any order
            // is returned.
            return containers.Select(c =>
            {
                // CheckSkuIsHaveOnlyOwner has already rejected duplicate SKU_IDs, so at most one
                // SKU matches here.
                var sku = skuList.FirstOrDefault(x => x.SKU_ID == c.CONTAINER_TYPE);
                if (sku == null)
                {
                    throw new BusinessException(C.R("货品" + c.CONTAINER_TYPE + "在系统中不存在"));
                }

                var loc = locationData.Getlocationlist().FirstOrDefault(x => x.LOCATION_UDF1 == c.CONTAINER_ID)?.LOC;

                if (loc.IsNullOrEmpty())
                {
                    throw new BusinessException(C.R("发货容器ID" + c.CONTAINER_ID + "未匹配到货位"));
                }
                return new ShippingOrderDetailEditDTO()
                {
                    OWNER_ID = sku.OWNER_ID,
                    SKU_OWNER_ID = sku.OWNER_ID,
                    SKU_ID = sku.SKU_ID,
                    SKU_NAME = sku.SKU_NAME,
                    ORDER_QTY = 1,
                    LOC = loc,
                };
            }).GroupBy(x => x.OWNER_ID).Select(y => new ShippingOrderEditDTO()
            {
                OWNER_ID = y.Key,
                SKU_OWNER_ID = y.Key,
                ORDER_TYPE_SC = "InsulatedOutbound",
                ORDER_STATUS_SC = OrderStatus.New.ToString(),
                ShippingOrderDetailList = y.ToList()
            }).ToList();
        }

        /// <summary>
        /// 更新容器状态，以及发货容器和发货单关联状态
        /// </summary>
        /// <param name="shippingContainers"></param>
        /// <param name="containers"></param>
        private void UpdateContainerInfo(List<shipping_container> shippingContainers, List<container> containers)
        {
            // Every matched container is set to Shipped. Then all fetched shipping containers are
            // flagged "Y" in one batch update, including any that matched no container, so
            // GetShippingContainerList will not return them again.
            foreach (var container in containers)
            {
                container.CONTAINER_LOAD_STATUS_SC = ContainerLoadStatus.Shipped.OrdinalCode();
                unitOfWorkWarp.Update(container);
            }

            unitOfWorkWarp.BatchUpdate<shipping_container>(new QueryModel()
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem()
                    {
                        Field = "SHIPPING_CONTAINER_ID",
                        Method = QueryMethod.Contains,
                        Value = shippingContainers.Select(x=>x.SHIPPING_CONTAINER_ID).ToArray()
                    }
                }
            }, new shipping_container { IS_EDI_SYNC_FLAG = "Y" });
        }
        /// <summary>
        /// 判断list是否为空
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="errMsg"></param>
        private void CheckListExists<T>(List<T> list, string errMsg)
        {
            if (StringHelper.IsEmpty(list))
            {
                throw new BusinessException(errMsg);
            }
        }

        /// <summary>
        /// 同一个货品编是否对应多个货主号
        /// </summary>
        /// <param name="skuList"></param>
        private void CheckSkuIsHaveOnlyOwner(List<sku> skuList)
        {
            // Collects any SKU_ID that appears in more than one row. For example, rows (S1,O1),
            // (S1,O2) and (S2,O1) give [S1], and the job stops with that ID in the message.
            var list = skuList.GroupBy(g => g.SKU_ID).Where(x => x.Count() > 1).Select(x => x.Key).ToList();
            if (!StringHelper.IsEmpty(list))
            {
                throw new BusinessException(C.R("货品" + list.Plain() + "对应多个货主"));
            }
        }

        /// <summary>
        /// 检查货位
        /// </summary>
        /// <param name="locations"></param>
        private void CheckLoc(List<location> locations)
        {
            // For each location, SetParam must come before CheckIsValidLoc. locationData.Init runs
            // only after every location has passed, and it feeds the location lookup in
            // GenerateShippingOrderEditDtos.
            CheckListExists(locations, C.R("根据发货容器ID未获取到货位"));
            foreach (var loc in locations)
            {
                locService.SetParam(loc);
                locService.CheckIsValidLoc();
            }
            locationData.Init(locations);
        }

        /// <summary>
        /// 获取符合条件的发货容器: the shipping containers not yet passed on, i.e. whose
        /// IS_EDI_SYNC_FLAG is not the "Y" that UpdateContainerInfo sets after a run.
        /// </summary>
        private List<shipping_container> GetShippingContainerList()
        {
            return repo.GetQueryableByQuery<shipping_container>(x => x.IS_EDI_SYNC_FLAG != "Y", false).ToList();
        }

        /// <summary>
        /// 处理出库单: creates each generated outbound order through the shipping order service.
        /// </summary>
        private void OrderProcess(List<ShippingOrderEditDTO> shippingOrderDtos)
        {
            shippingOrderDtos.ForEach(x => shippingOrderService.CreateOrder(x));
        }

        protected override void Handle()
        {
            //1、获取符合条件的发货容器
            var shippingContainers = GetShippingContainerList();
            CheckListExists(shippingContainers, C.R("未获取到符合条件的发货容器"));
            // These IDs are matched both against CONTAINER_ID and against LOCATION_UDF1.
            var shippingContainerIds = shippingContainers.Select(x => x.SHIPPING_CONTAINER_ID).ToList();
            //2、获取容器信息
            var containers = GetContainerList(shippingContainerIds);
            CheckListExists(containers, C.R("未匹配到符合条件的容器"));
            //3、获取容器对应的库位信息并进行检验
            var locations = GetLocationList(shippingContainerIds);
            CheckLoc(locations);
            //4、获取sku信息
            var skuIds = containers.Select(x => x.CONTAINER_TYPE).Distinct().ToList();
            var skuList = GetSkuList(skuIds);
            CheckListExists(skuList, C.R("未根据容器类型匹配到货品"));
            //5、验证同一个货品编对应的货主是否唯一
            CheckSkuIsHaveOnlyOwner(skuList);
            //7、生成若干个出库单
            var shippingOrderDtos = GenerateShippingOrderEditDtos(skuList, containers);
            //8、处理出库单，更新容器表中容器状态和发货容器同步标记
            OrderProcess(shippingOrderDtos);
            // Orders are created before the status updates. Both happen before Execute's final
            // Commit, and if either throws, that commit is skipped.
            UpdateContainerInfo(shippingContainers, containers);
        }
    }
}
