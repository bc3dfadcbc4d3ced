/*
 * Checks and changes warehouse shipping state in three areas: SKUs for an inspection move, binding
 * a shipping container to a converge location, and finding containers that can be carpooled
 * (shipped together). CheckInvMoveSku loads inventory for all given LPNs in one query, checks each
 * LPN, then runs owner-level SKU checks on the combined SKU set. ContainerBindingLocation locks
 * the converge location, validates it, stages the new location on the shipping container and its
 * container, and saves both edits and the location status in one database transaction.
 * CheckAndGetShippingContainerCarpool first checks the source container by LPN number with
 * CheckShippingContainerCarpool, then passes it to GetShippingContainerCarpool to list partner
 * containers.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using ELROREX.WMS.DTO;
using ELROREX.WMS.DTO.Query;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.MessageProcess.Converter;
using SCM.WMS7.Service.Outbound;
using System;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.EFEx;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq;
using static SCM.WMS7.DTO.Enum.ShippingContainerStatus;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Query;
using static SCM.WMS7.DTO.Enum.OrderStatus;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        #region 验货

        #region 严重依赖仓储
        /// <summary>
        /// 验货检查SKU
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="lpnSkuInfos"></param>
        /// <param name="isWholeLpnMove"></param>
        public void CheckInvMoveSku(string ownerId, List<InvMoveLpnSkuInfoDTO> lpnSkuInfos, bool isWholeLpnMove)
        {
            var owner = unity.Resolve<CacheOwnerInfo>();
            var svcInv = unity.Resolve<IInvService>();

            #region 获取库存信息
            var fromLpns = lpnSkuInfos.Select(n => n.LPN_ID).ToArray();
            // Builds one In query over every LPN id, so inventory is fetched once and each LPN's
            // rows are picked out in memory in the loop.
            var condition = CommonMethod.BuildSearchParameters(ConditionItem.Create(nameof(vinventory.FD_LPN_ID), QueryMethod.In, fromLpns));
            // 不分页
            condition.PageInfo.IsPaging = false;
            // Paging is off, so every inventory row for the LPNs comes back, not just one page.
            var arr_vinventorys = svcInv.VSearch(condition);
            #endregion

            var skuIds = new List<string>();
            foreach (var item in lpnSkuInfos)
            {
                var fromLpn = item.LPN_ID;
                var arr_moveSkus = item.SKU_INFO_LIST;

                #region 获取库存信息

                // In-memory filter of the batch result; an LPN with no inventory gets an empty
                // list here, not an error.
                var arr_vinventory = arr_vinventorys.Where(n => n.LPN_ID == fromLpn).ToList();
                // 库存源LPN SkuIds
                var arr_vinventorySkuIds = arr_vinventory.Select(n => n.SKU_ID).Distinct().ToArray();
                // 获取moveskuIds
                var arr_moveSkuIds = arr_moveSkus?.Select(n => n.SKU_ID).Distinct().ToArray() ?? arr_vinventorySkuIds;
                #endregion

                // When SKU_INFO_LIST is null, the LPN's own distinct inventory SKUs stand in for
                // the moved SKUs, so the whole LPN content is checked. SKUs from all LPNs pile up
                // here and may repeat; each later call gets them de-duplicated.
                skuIds.AddRange(arr_moveSkuIds);

                // 判断是否整LPN移动
                if (isWholeLpnMove)
                {
                    // A whole-LPN move checks quantities with null as the third argument; a
                    // partial move instead checks that the requested SKUs match the LPN's
                    // inventory.
                    CheckMoveQty(fromLpn, arr_vinventory, null);
                }
                else
                {
                    CheckSkuMatchLpn(fromLpn, arr_vinventory, arr_moveSkuIds.ToList());
                }
            }

            // 检查sku属性
            owner.AddSkus(ownerId, skuIds.Distinct().ToArray());
            // The same distinct SKU set goes to the cache additions and both zone checks, in this
            // order.
            owner.AddSkuRules(ownerId, skuIds.Distinct().ToArray());

            // 检查sku是否必须在同一个区域
            CheckSkuMustSameZone(ownerId, skuIds.Distinct().ToArray());

            // 检查sku与库区是否匹配
            CheckUserAreaBySkuZone(ownerId, skuIds.Distinct().ToArray());
        }

        #endregion
        #endregion

        /// <summary>
        /// 箱绑定站点
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <param name="locConvergeId"></param>
        public void ContainerBindingLocation(string shippingContainerId,string locConvergeId)
        {
            var shippingContainerService = unity.Resolve<ShippingContainerService>();
            var containerService = unity.Resolve<ContainerService>();
            // Init, CheckExist and CheckIsReviewed run before Order is read, so only an existing,
            // reviewed shipping container can be bound.
            shippingContainerService.Init(shippingContainerId);
            shippingContainerService.CheckExist();
            shippingContainerService.CheckIsReviewed();
            var order = shippingContainerService.Order;
            // The lock is keyed by the converge location id, so two bindings to the same location
            // run one after the other; the warehouse id is set before Lock is taken.
            using (var qlock = QuantumLockManagerProxy.GetQuantumLockManager<LocationConvergeOperationDesc>("LocationConvergeOccupy", locConvergeId))
            {
                qlock.SetWhId(CommonMethod.GetWhGid(this.unity));
                qlock.Lock();
                var locationConvergeEntity = repo.Get<location_converge>(n => n.LOC_CONVERGE == locConvergeId);
                // A location that is missing or whose IS_ACTIVE is not "Y" is rejected before
                // anything is staged.
                if (locationConvergeEntity is null || locationConvergeEntity.IS_ACTIVE != "Y")
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]数据不存在或未启用"), C.R(nameof(location_converge.LOC_CONVERGE)), locConvergeId));
                }
                //是否需要判断对应汇聚点的空闲状态
                if (CacheSysSetting.IsSettingSwitchOn(this.unity, "SYS-Solnoren-10025"))
                {
                    // The Free-status check runs only when setting SYS-Solnoren-10025 is on; with
                    // it off, an occupied location can be bound again.
                    if (locationConvergeEntity.LOC_CONVERGE_STATUS != LocConvergeStatus.Free)
                    {
                        throw new BusinessException(string.Format(C.R("{0}[{1}]非空闲状态"), C.R(nameof(location_converge.LOC_CONVERGE)), locConvergeId));
                    }
                }
                // SetExtendInfo only stages the new value; it is written when Edit runs inside the
                // transaction below.
                shippingContainerService.SetExtendInfo(new ShippingContainerEditDTO
                {
                    LOC_CONVERGE = locConvergeId
                });
                // The container to update is found by the order's LPN_NO, not by the shipping
                // container id.
                containerService.Init(order.LPN_NO);
                containerService.CheckExist();
                containerService.SetExtendInfo(new ContainerEditDTO
                {
                    CONTAINER_LOCATION = locConvergeId
                });
                using (IDbContextTransaction transiction = this.unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        shippingContainerService.Edit();
                        containerService.Edit();
                        // Marks the location occupied and records the bound LPN number in
                        // LOC_UDF2; unitofWork.Commit runs before the transaction commit.
                        locationConvergeEntity.LOC_CONVERGE_STATUS = LocConvergeStatus.Occupy;
                        locationConvergeEntity.LOC_UDF1 = "Y";
                        locationConvergeEntity.LOC_UDF2 = order.LPN_NO;
                        unitofWork.Commit();
                        transiction.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // A failing rollback is only logged at debug level, so the bare throw
                            // below still rethrows the original exception with its stack.
                            transiction.Rollback();
                        }
                        catch (Exception ex_Rollback)
                        {
                            LogEx.LogDebug(ex_Rollback.Message);
                        }
                        ex.LogError();
                        throw;
                    }
                }
            }

        }

        #region 结箱

        #region 箱子拼车
        /// <summary>
        /// 检查箱子是否符合拼车要求
        /// </summary>
        /// <param name="checkKey">检查项名称与值</param>
        /// <param name="container"></param>
        /// <param name="conditions"></param>
        public void CheckShippingContainerCarpool(KeyValuePair<string, string> checkKey, out ShippingContainerQueryDTO container, params ConditionItem[] conditions)
        {
            var svcContainer = unity.Resolve<ShippingContainerService>();

            // Starts from a status = Review condition and appends the caller's conditions; only
            // the first match is used.
            var condition = CommonMethod.BuildSearchParameters(1, ConditionItem.Create(shipping_container.FN___STATUS, ShippingContainerStatus.Review));
            condition.QueryModel.Items.AddRange(conditions);
            container = svcContainer.Search(condition).FirstOrDefault();

            if (container == null)
            {
                // The message names the search by checkKey, e.g. LPN_NO and the scanned value.
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有满足复核的{2}"), checkKey.Key, checkKey.Value, C.R(nameof(shipping_container))));
            }

            #region 获取已复核发运单号
            var data_shippingIds = svcContainer.GetShippingOrderIds(container.SHIPPING_CONTAINER_ID);

            // The container must hold exactly one shipping order: none gives a no-detail error,
            // two or more give a cannot-carpool error.
            if (data_shippingIds.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有明细信息"), C.R("SHIPPING_CONTAINER_ID"), container.SHIPPING_CONTAINER_ID));
            }

            if (data_shippingIds.Count != 1)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]存在多个订单,无法拼车"), C.R("SHIPPING_CONTAINER_ID"), container.SHIPPING_CONTAINER_ID));
            }
            var shippingOrderId = data_shippingIds.First();

            // Projects only the four columns needed; a missing order makes the null-conditional
            // comparison unequal to Picked, so it throws there.
            var entity_shipping_order = repo.GetQueryableByQuery<v_shipping_list>(n => n.SHIPPING_ORDER_ID == shippingOrderId).Select(n => new { n.SHIPPING_ORDER_ID, n.ORDER_STATUS_SC, n.SO_UDF11, n.SO_UDF12 }).FirstOrDefault();
            if (entity_shipping_order?.ORDER_STATUS_SC != Picked)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]状态不是[拣货]"), C.R("SHIPPING_ORDER_ID"), shippingOrderId));
            }
            

            // The order must have SO_UDF12 equal to "1" to be allowed to carpool.
            if (entity_shipping_order?.SO_UDF12 != "1")
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不允许进行拼车"), C.R("SHIPPING_CONTAINER_ID"), container.SHIPPING_CONTAINER_ID));
            }

            // The source order must come from area G or F; e.g. SO_UDF11 "E" throws here, while
            // partner orders found by GetShippingContainerCarpool must have "E".
            if (entity_shipping_order?.SO_UDF11.IsNotIn("G", "F") == true)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不是来自于G或F区"), C.R("SHIPPING_CONTAINER_ID"), container.SHIPPING_CONTAINER_ID));
            }
            #endregion 
        }

       /// <summary>
       /// 获取可拼车的箱子
       /// </summary>
       /// <param name="canCarpoolContainer"></param>
       /// <param name="carpoolContainerId"></param>
       /// <returns></returns>
        public List<shipping_container> GetShippingContainerCarpool(ShippingContainerQueryDTO canCarpoolContainer,string carpoolContainerId)
        {
            var svcContainer = unity.Resolve<ShippingContainerService>();
            var data = new List<shipping_container>();
            // Without SCONTAINER_UDF1 there is nothing to match partners on, and the empty list is
            // returned.
            if (string.IsNullOrEmpty(canCarpoolContainer.SCONTAINER_UDF1) == false)
            {
                // Partners share the source's SCONTAINER_UDF1, are in Review status and are not
                // the source container itself.
                var condtion = CommonMethod.BuildSearchParameters(999,
                   ConditionItem.Create(nameof(canCarpoolContainer.SCONTAINER_UDF1), canCarpoolContainer.SCONTAINER_UDF1),
                   ConditionItem.Create(shipping_container.FN___STATUS, ShippingContainerStatus.Review),
                   ConditionItem.Create(shipping_container.FN___SHIPPING_CONTAINER_ID, QueryMethod.NotEqual, canCarpoolContainer.SHIPPING_CONTAINER_ID));

                if (string.IsNullOrEmpty(carpoolContainerId) == false)
                {
                    // When a container id is given, the search narrows to that one container, so
                    // the result tells whether it may join.
                    condtion.QueryModel.Items.Add(ConditionItem.Create(shipping_container.FN___SHIPPING_CONTAINER_ID, carpoolContainerId));
                }

                var containers = svcContainer.Search(condtion);


                if (containers.Count > 0)
                {
                    var containerIds = containers.Select(n => n.SHIPPING_CONTAINER_ID).ToArray();

                    //批量查询指定箱子下的发运单号
                    var shippingContainerDetails = repo.GetQueryableByQuery<shipping_container_detail>(n => containerIds.Contains(n.SHIPPING_CONTAINER_ID))
                        .GroupBy(n => new { n.SHIPPING_CONTAINER_ID, n.SHIPPING_ORDER_ID })
                        .Select(n=>new {n.Key.SHIPPING_CONTAINER_ID,n.Key.SHIPPING_ORDER_ID}).ToList();
                    //相同箱子下不能有多个订单 （拼车规则，相同存储区域的箱子，不能有超一个箱子的发运单，才允许拼车）
                    if (shippingContainerDetails.Count > 0)
                    {
                        // Containers holding more than one order drop out entirely: container A
                        // with orders 1 and 2 loses both pairs, while container B with only order
                        // 3 stays.
                        var repeatedSO = shippingContainerDetails.GroupBy(n => n.SHIPPING_CONTAINER_ID).Where(n => n.Count() > 1).SelectMany(n => n.ToArray()).ToArray();
                        if (repeatedSO.Length > 0)
                        {
                            shippingContainerDetails.RemoveAll(repeatedSO);
                        }
                    }

                    if (shippingContainerDetails.Count > 0)
                    {
                        //可以拼车的订单
                        var orderIds = shippingContainerDetails.Select(n => n.SHIPPING_ORDER_ID).ToArray();

                        // Keeps only orders that are Picked, have SO_UDF12 "1" and SO_UDF11 "E",
                        // and whose EXTERNAL_ORDER_ID equals the source container's
                        // SCONTAINER_UDF1.
                        orderIds = repo.GetQueryableByQuery<v_shipping_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)
                                                  && n.ORDER_STATUS_SC == Picked
                                                  && n.EXTERNAL_ORDER_ID == canCarpoolContainer.SCONTAINER_UDF1
                                                  && n.SO_UDF12 == "1"
                                                  && n.SO_UDF11 == "E").Select(n => n.SHIPPING_ORDER_ID).ToArray();
                        if (orderIds.Length>0)
                        {
                            // Maps the surviving orders back to their containers and loads those
                            // containers in full.
                            var could = shippingContainerDetails.Where(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).Select(n=>n.SHIPPING_CONTAINER_ID).ToList();
                            return svcContainer.GetContainers(could);
                        }
                    }
                }
            }
            // Empty when any stage finds no candidates.
            return data;
        }

        /// <summary>
        /// 校验箱子是否符合合箱要求 并 获取可拼车箱列表
        /// </summary>
        /// <param name="lpnNo"></param>
        /// <returns></returns>
        public object CheckAndGetShippingContainerCarpool(string lpnNo)
        {
            ShippingContainerQueryDTO container = null;
            // The LPN number serves both as the message label and as the search condition; an
            // ineligible container throws here, so the partner search only runs for a valid
            // source.
            CheckShippingContainerCarpool(new KeyValuePair<string, string>(C.R("LPN_NO"), lpnNo)
                , out container, ConditionItem.Create(shipping_container.FN___LPN_NO, lpnNo));

            // Returns the source container plus partners trimmed to id, LOC_CONVERGE and LPN_NO.
            return new
            {
                container,
                carpoolContainers = GetShippingContainerCarpool(container, null)
                  .Select(n => new { n.SHIPPING_CONTAINER_ID, n.LOC_CONVERGE, n.LPN_NO }).Cast<object>().ToList()
            };
        }
        #endregion
        #endregion



    }
}
