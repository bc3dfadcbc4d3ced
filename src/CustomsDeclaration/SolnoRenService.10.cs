/*
 * Calls a material car for a shipping order. It collects the logged-in user's open, designated
 * stockup lines and checks that the order exists, has not already called a car and is allowed to.
 * It then picks an occupied converge location holding an empty container of the right zone and
 * type. That location is locked by order id, reloaded and sectioned, the order's SO_UDF16 is set
 * to "0", and a device stockup task is sent before the unit of work commits. Failed checks throw
 * BusinessException. OccupyLocConverge sets a location's status and records an LPN in it.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Async;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using CaldeToLib.CollectionEx;
using CaldeToLib.CommonEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 二期料车相关服务
    /// </summary>
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// 棱柜出库呼叫料车，激活呼叫料车后立刻绑定棱柜并分配空容器
        /// 仅用于未呼叫料车时，排除料车已在运送，料车已到B07的场景
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void CallMaterial(string shippingOrderId, DeviceInteractiveTaskRequestDTO deviceInteractiveRequest)
        {
            // Only lines not yet stocked up or closed count, with quantity left to pick and
            // designated to the current user. They are ordered by ORDER_LINE_ID, so First() later
            // takes the lowest line.
            var completedStatus = new[] { OrderStockupStatus.Stockup, OrderStockupStatus.Closed };
            var stockups = repo.GetQueryableByQuery<shipping_stockup_detail>(o =>
                o.SHIPPING_ORDER_ID == shippingOrderId
                && !completedStatus.Contains(o.STOCKUP_STATUS_SC)
                && o.STOCKUP_QTY - o.PICKED_QTY > 0
                && o.DESIGNATE_BY == LoginUser.UserID
                && o.IS_DESIGNATE == "Y").OrderBy(n => n.ORDER_LINE_ID).ToList();
            // Throws on an empty list, so the stockups.First() call below always has an element.
            this.CheckHasStockups(shippingOrderId, stockups);
            var shippingReatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            // The order is registered in the cache first; the existence check and the
            // GetUdf/GetOrder reads come after it.
            shippingReatedData.Register(shippingOrderId);
            this.CheckOrderExist(shippingReatedData);
            var udf = shippingReatedData.GetUdf();
            // Rejects the order when SO_UDF16 is already "0", the value SectionMaterialCar writes,
            // or when SO_UDF11 is not "E".
            this.CheckAleadyCallMaterial(shippingOrderId,udf);
            var locationConvergeService = unity.Resolve<ILocationConvergeService>();
            // Matches converge locations in Occupy status whose LOC_UDF1 satisfies the "UDF1"
            // or-group: the valueless item or the value "N".
            var param = CommonMethod.BuildSearchParameters(
            false,
             new ConditionItem() { Field = "LOC_CONVERGE_STATUS", Value = LocConvergeStatus.Occupy },
             new ConditionItem() { Field = "LOC_UDF1", OrGroup = "UDF1" },
             new ConditionItem() { Field = "LOC_UDF1", Value = "N", OrGroup = "UDF1" });

            var convergeList = locationConvergeService.Search(param, new RuleSetOrderFilterDTO() { OrdeId = shippingOrderId });
            if (convergeList.Count > 0)
            {
                // LOC_UDF2 is read as a container id. If no location has one, the list is emptied
                // so the "no empty container" error below is raised.
                string[] containerIds = convergeList.Where(n => !string.IsNullOrEmpty(n.LOC_UDF2)).Select(n => n.LOC_UDF2).ToArray();
                if (containerIds.Length == 0)
                {
                    convergeList.Clear();
                }
                else
                {
                    var order = shippingReatedData.GetOrder();
                    // Other shipping orders that share this order's external order id.
                    var others = repo.GetByQuery<v_shipping_list>(x => x.EXTERNAL_ORDER_ID == order.EXTERNAL_ORDER_ID && x.SHIPPING_ORDER_ID != order.SHIPPING_ORDER_ID); //订单转IOQ
                    string containerType = string.Empty;
                    string dire = string.Empty;
                    var sdetail = stockups.First();
                    // Zone and container type are chosen here. If SO_UDF12 is "1" and any sibling
                    // order has SO_UDF11 "F", zone "F" is used with the SKU's SKU_UDF5. In every
                    // other case, zone "E" is used with the type GetConType finds from the first
                    // stockup's SKU and SO_UDF2.
                    if (udf.SO_UDF12 == "1")
                    {
                        if (others.Any(x => x.SO_UDF11 == "F"))
                        {
                            dire = "F";
                            CacheOwnerInfo cacheOwner = unity.Resolve<CacheOwnerInfo>();
                            // The null-conditional leaves containerType null when no SKU udf is
                            // returned.
                            containerType = cacheOwner.GetSkuUdf(sdetail.OWNER_ID, sdetail.SKU_ID)?.SKU_UDF5;
                        }
                        else
                        {
                            dire = "E";
                            containerType = this.GetConType(sdetail.SKU_ID, udf.SO_UDF2);
                        }
                    }
                    else
                    {
                        dire = "E";
                        containerType = this.GetConType(sdetail.SKU_ID, udf.SO_UDF2);
                    }
                    convergeList = ZoneFilter(convergeList, dire);

                    // Container ids are recomputed because the zone filter may have dropped
                    // locations.
                    containerIds = convergeList.Where(n => !string.IsNullOrEmpty(n.LOC_UDF2)).Select(n => n.LOC_UDF2).ToArray();

                    containerIds = this.repo.GetQueryableByQuery<container>(n => containerIds.Contains(n.CONTAINER_ID) && n.CONTAINER_TYPE == containerType).Select(n => n.CONTAINER_ID).ToArray();

                    // Example: locations A, B and C hold containers 1, 2 and 3. The zone filter
                    // keeps A and B, and only container 2 has the wanted type, so the list becomes
                    // [B].
                    convergeList = convergeList.Where(n => containerIds.Contains(n.LOC_UDF2)).ToList();
                }
            }
            if (convergeList.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("没有可用的空容器"), shippingOrderId));
            }

            var unitwrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            // The first remaining location is the one that gets sectioned.
            var locConverge = convergeList.First();
            // Lock section keyed by the shipping order id, taken with the NoWait condition.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<LocationConvergeOperationDesc>("LocationConvergeSection"
                , shippingOrderId
                , condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                lockManager.Lock();
                // Refreshes the chosen location from the database after the lock is held, so the
                // later steps work on current data rather than the copy returned by Search.
                repo.Reload(locConverge);
                //更新任务参数
                deviceInteractiveRequest.Options.Udf.UDF2=locConverge.LOC_CONVERGE;

                locationConvergeService.Init(locConverge.LOC_CONVERGE);
                // Init must name the location before Section(true) acts on it.
                locationConvergeService.Section(true);

                // Writes SO_UDF16 = "0", which CheckAleadyCallMaterial rejects on any later call
                // for this order.
                SectionMaterialCar(udf);

                // The task is sent after the UDF update and before Commit, all inside the lock.
                this.SendDeviceInteractiveStockupTask(deviceInteractiveRequest, shippingOrderId, stockups);
                unitwrap.Commit();
            }




        }
        //根据料车位置取容器
        private string GetConType(string skuid,string Orderudf2)
        {
            // Matches box details by SKU and by LPN_DUDF1 equal to the order's SO_UDF2. Only the
            // first match's LPN_DUDF2 is used later.
            var lpndetails = repo.GetByQuery<lpn_detail>(x => x.SKU_ID == skuid&&x.LPN_DUDF1==Orderudf2); //根据目的地获取料车类型
            if (!lpndetails.Any())
            {
                throw new BusinessException(C.R("未查找到箱码"));
            }

            var options = new SysCodeSetting("ContainersType", unity);
            // The box's LPN_DUDF2 is compared with SYS_CODE_DESCR_CH in the ContainersType code
            // list, and that entry's SYS_CODE is returned as the container type.
            var detail = options.Details.FirstOrDefault(x => x.SYS_CODE_DESCR_CH == lpndetails.FirstOrDefault().LPN_DUDF2);
            if (null == detail)
            {
                throw new BusinessException(C.R(lpndetails.FirstOrDefault().LPN_DUDF2 + "未在ContainersType中维护"));
            }

            return detail.SYS_CODE;
        }
        //根据容器类型取料车类型，筛掉错误类型的容器
        private List<location_converge> ZoneFilter(List<location_converge> list, string zoneId)
        {
            var locids = list.Select(x => x.LOC_CONVERGE).ToList();
            // One query returns the locations in the given zone. The input order of the list is
            // kept in the result.
            var locs = repo.GetByQuery<location>(x => locids.Contains(x.LOC) && x.ZONE_ID == zoneId);
            var LocCorgeids = locs.Select(x => x.LOC).ToList();
            return list.Where(x => LocCorgeids.Contains(x.LOC_CONVERGE)).ToList();
        }

        private void SectionMaterialCar(shipping_udf udf)
        {
            //呼叫料车，激活集货位
            udf.Extend<shipping_udf, UpdateUdfDTO>(new UpdateUdfDTO() { UDF16 = "0" });
            // Fills model data on the udf entity so the change is saved by the caller's commit.
            new BaseService().AutoFillModelData(udf, unity);
        }

        private void CheckAleadyCallMaterial(string shippingOrderId, shipping_udf udf)
        {
            if (udf.SO_UDF16 == "0")
            {
                throw new BusinessException(string.Format(C.R("[{0}]已成功呼叫料车，不能再次呼叫"), shippingOrderId));
            }
            if (udf.SO_UDF11 != "E")
            {
                throw new BusinessException(string.Format(C.R("[{0}]该订单无法呼叫料车"), shippingOrderId));
            }
        }

        private void CheckHasStockups(string shippingOrderId, List<shipping_stockup_detail> stockups)
        {
            if (!stockups.Any())
            {
                throw new BusinessException(string.Format(C.R("[{0}]未查询到对应的备货明细"), shippingOrderId));
            }
        }


        private void OccupyLocConverge(location_converge locConverge, Common.Cache.CacheShippingOrderRelatedData shippingReatedData, string lpnNo)
        {
            // A null location is ignored without error.
            if (locConverge == null)
            {
                return;
            }

            // The status becomes Occupy unless IsIgnoreOccupy says otherwise. LOC_UDF1 and
            // LOC_UDF2 are set in both cases.
            if (!IsIgnoreOccupy(shippingReatedData))
            {
                locConverge.LOC_CONVERGE_STATUS = LocConvergeStatus.Occupy;                      //占用状态
            }
            locConverge.LOC_UDF1 = "Y";
            locConverge.LOC_UDF2 = lpnNo;
        }

    }
}
