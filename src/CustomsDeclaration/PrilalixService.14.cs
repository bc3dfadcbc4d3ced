/*
 * Runs outbound shipping-order operations. These include manual shipping of picked lines under a
 * per-order lock, updating an order's type, source and user-defined fields, department lookups
 * through the role and configuration clients, filtering orders that sit at execute step 170 with
 * process status 10, batch cancellation, owner process checks and batch audit confirmation. Data
 * is read and written through _repo and saved by _unitofWork.Commit. The _orderDetailudfs field is
 * shared state: InitDetailUdf sets it, and UpdateOrderInfo applies it, so InitDetailUdf must run
 * first for line-level fields to be written.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using AutoMapper;
using FunctionStatusProxyService;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.IService;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.Configration.DTO.Query;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ExternalApplicationService;
using SCM.WMS7.Service.Common.Lang;
using SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PrilalixService :BaseService, IPrilalixService
    {
        /// <summary>
        /// Keeps only the rows of the SKU that CommonMethod.CalcNext picks relative to skuId. The
        /// picking is based on the distinct SKUs in ascending order and the direction parsed from
        /// nextVal. Enum.Parse throws when nextVal is neither a LocDirection name nor a number.
        /// </summary>
        private List<PickDetailGroupDTO> ProcessNext(List<PickDetailGroupDTO> detailList, string nextVal, string skuId)
        {
            // A null list comes back as null and an empty list as the same empty list, so no
            // direction parsing happens for them.
            if (detailList == null || !detailList.Any())
            {
                return detailList;
            }

            // Sorting the distinct SKUs makes the neighbour lookup independent of row order. For
            // example, rows with SKUs C, A, C give the list A, C.
            var skuList = detailList.Select(n => n.SKU_ID).Distinct().OrderBy(o => o).ToList();
            var direction = (LocDirection)Enum.Parse(typeof(LocDirection), nextVal);
            var next = CommonMethod.CalcNext(skuList, skuId, direction);
            return detailList.Where(n => n.SKU_ID == next).ToList();
        }

        public void ManualShipping(string orderId, string skuId, List<string> pickIds, decimal shippingQty)
        {
            var pos = new
            {
                pickIds = pickIds,
                orderId = orderId
            };
            // The lock is keyed by operation name, order id and SKU with the NoWait condition. The
            // using block releases it even when a later step throws.
            using (var lock2OutboundService =
                QuantumLockManagerProxy.GetQuantumLockManager("ManualShipping", pos.orderId, null,
                    QuantumLockManagerProxy.LockCondition.NoWait, skuId))
            {
                // The warehouse id is set before Lock() is called.
                lock2OutboundService.SetWhId(CommonMethod.GetWhGid(_unity));
                lock2OutboundService.Lock();
                // Only rows of this order with positive picked quantity are loaded. Pick ids that
                // belong to another order are ignored.
                var details = _repo.GetByQuery<shipping_pick_detail>(
                        p => pos.pickIds.Contains(p.PICK_ID) && p.SHIPPING_ORDER_ID == pos.orderId &&
                             p.PICKED_QTY > 0, true, false);
                details.CheckExists(Tips.BIZINVALID);
                // A partial shipment is rejected. With picked rows of 3 and 2, shippingQty must be
                // exactly 5, and 4 throws.
                CheckQtyEqual(shippingQty, details.Sum(p => p.PICKED_QTY.Value));
                var shippingAppService = _unity.Resolve<ShippingAppService>();
                var generateShippingPickDataProcess = _unity.Resolve<DefaultShippingGenerateDataProcess>();
                // This condition limits data generation to the same pick ids that were validated
                // above.
                var queryModel = new QueryModel
                {
                    Items =
                    {
                        new ConditionItem
                        {
                            Field = "PICK_ID",
                            Method = QueryMethod.In,
                            Value = pos.pickIds.ToArray()
                        }
                    }
                };
                // The generator is initialised and attached before ManualShipping runs, so the
                // shipping service works from these pick ids and this quantity.
                generateShippingPickDataProcess.Init(pos.orderId, skuId, shippingQty, queryModel);
                shippingAppService.SetGenerateProcess(generateShippingPickDataProcess);
                shippingAppService.ManualShipping(pos.orderId, skuId, null);
            }
        }

        /// <summary>
        /// The decimal comparison ignores trailing zeros, so 5.0 equals 5.
        /// </summary>
        public void CheckQtyEqual(decimal shippingQty, decimal pickedQty)
        {
            if (shippingQty != pickedQty)
            {
                throw new BusinessException(C.R($"发货量{shippingQty}不等于待发货量{pickedQty},请检查!"));
            }
        }


        /// <summary>
        /// The stored list stays in place until it is replaced, so a later UpdateOrderInfo call
        /// applies it again.
        /// </summary>
        public void InitDetailUdf(List<OrderDetailUdfDTO> orderDetailudfs)
        {
            _orderDetailudfs = orderDetailudfs;
        }

        /// <summary>
        /// 处理SKU明细的自定义设置
        /// </summary>
        /// <param name="orderId"></param>
        private void ProcessDetailUdfSetting(string orderId)
        {
            if (_orderDetailudfs != null && _orderDetailudfs.Any())
            {
                // All needed line rows are loaded in one query, using the distinct line ids.
                var lineIds = _orderDetailudfs.Select(n => n.lineId).Distinct().ToList();
                var orderDetailUdfs = _repo.GetByQuery<shipping_detail_udf>(
                    n => n.SHIPPING_ORDER_ID == orderId && lineIds.Contains(n.LINE_ID), true, false);
                foreach (var item in _orderDetailudfs)
                {
                    // Entries whose line has no stored row are skipped. Entries that share a line
                    // id all extend the same entity, in list order.
                    var entity = orderDetailUdfs.FirstOrDefault(n => n.LINE_ID == item.lineId);
                    if (entity != null)
                    {
                        // The "SOD_" prefix is for line-level fields, while the order-level fields
                        // in UpdateOrderInfo use "SO_".
                        entity.Extend(item.Udf, "SOD_");
                    }
                }
            }
        }

        /// <summary>
        /// 处理订单类型订单来源
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="orderType"></param>
        /// <param name="orderSource"></param>
        public void UpdateOrderInfo(string orderId, string orderType, string orderSource, UDFSettingDTO udf)
        {
            //修改订单类型以及订单来源
            if (!string.IsNullOrWhiteSpace(orderType) || !string.IsNullOrWhiteSpace(orderSource))
            {
                // The order is only loaded when at least one value is non-blank. A blank argument
                // keeps the stored value.
                var order = _repo.GetByID<shipping_order>(orderId);
                order.ORDER_TYPE_SC = string.IsNullOrWhiteSpace(orderType) ? order.ORDER_TYPE_SC : orderType;
                order.SHIPPING_ORDER_SOURCE_SC = string.IsNullOrWhiteSpace(orderSource)
                    ? order.SHIPPING_ORDER_SOURCE_SC
                    : orderSource;
                // Audit fields are filled before the update is queued.
                AutoFillModelData(order);
                _repo.Update(order);
            }

            //修改订单级Udf
            if (udf != null)
            {
                // The order-level row is looked up by order id and extended with the "SO_" prefix.
                var udfEntity = _repo.Get<shipping_udf>(p => p.SHIPPING_ORDER_ID == orderId);
                udfEntity.Extend(udf, "SO_");
                AutoFillModelData(udfEntity);
                _repo.Update(udfEntity);
            }

            //处理明细级别的Udf
            ProcessDetailUdfSetting(orderId);
            // One commit saves the order, the order-level fields and the line-level fields
            // together.
            _unitofWork.Commit();
        }


        /// <summary>
        /// Resolves the user's USERINFO_UDF2 value and then returns the departments whose
        /// DEPARTMENT_UDF1 equals it, keyed by id. Each missing step returns an empty dictionary.
        /// </summary>
        public Dictionary<string, string> GetDepts(string userId)
        {
            var parameters = CommonMethod.BuildSearchParameters(new ConditionItem
            {
                Field = "UserID",
                Method = QueryMethod.Equal,
                Value = userId
            });
            var tps = SCMRoleManageClinet.GetInstance().GetUsers(parameters);
            if (tps == null || !tps.Any())
            {
                return new Dictionary<string, string>();
            }

            // Only the first user returned is used.
            var dep = tps.First().USERINFO_UDF2;
            if (string.IsNullOrWhiteSpace(dep))
            {
                return new Dictionary<string, string>();
            }

            var parameters2 = CommonMethod.BuildSearchParameters(new ConditionItem
            {
                Field = "DEPARTMENT_UDF1",
                Method = QueryMethod.Equal,
                Value = dep
            });
            // The page size is set large so that all matching departments come back in a single
            // page.
            parameters2.PageInfo.PageSize = 9999;
            var list = SCMConfigrationClinet.GetInstance().GetDepartmentByQuery(parameters2);
            if (list == null || !list.Any())
            {
                return new Dictionary<string, string>();
            }
            // ToDictionary throws if two departments share a DEPARTMENT_ID.
            return list.ToDictionary(k => k.DEPARTMENT_ID, v => v.DEPARTMENT_NAME);
        }
      
        /// <summary>
        /// 获取所有的做账单位
        /// </summary>
        /// <returns></returns>
        public List<string> GetDepartment()
        {
            // Collects the orders at step 170 with status 10, the same filter used in
            // GetShippingOrderFilterSureNode.
            var orderList = _repo
                .GetByQuery<shipping_process_list>(x => x.EXECUTE_OPSTEP_SC == 170 && x.PROCESS_STATUS == 10).Select(x => x.ORDER_ID).Distinct().ToList();
            var departmentIdList = _repo.GetByQuery<shipping_udf>(x => orderList.Contains(x.SHIPPING_ORDER_ID)).Select(x => x.SO_UDF7).Distinct().ToList();
            var result = new List<string>();
            foreach (var item in departmentIdList)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    // Drops everything up to and including the first hyphen, so "A-B-C" becomes
                    // "B-C". A value without a hyphen is kept whole, because IndexOf returns -1
                    // and Remove(0, 0) changes nothing. Values that differ only before the hyphen
                    // give duplicate results.
                    var index = item.Remove(0,item.IndexOf("-")+1);
                    result.Add(index);
                }
            }
            return result;
        }


        /// <summary>
        /// 查询确认节点的订单
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<ShippingOrderQueryDTO> GetShippingOrderFilterSureNode(SearchParameters searchParameters)
        {
            var result = _unity.Resolve<IShippingOrderService>().GetShippingOrderByQuery(searchParameters);

            //按SO_UDF7筛选相关部门的订单
            var department = searchParameters.QueryModel.Items.Find(x => x.Field == "SO_UDF7").Value.ToString();
            // The query model must include an SO_UDF7 condition. Orders match when their SO_UDF7
            // ends with that value, which fits the suffix that GetDepartment returns.
            var orderSystemResult = result.FindAll(d => d.SO_UDF7.EndsWith(department));
            if (orderSystemResult == null || !orderSystemResult.Any())
            {
                return new List<ShippingOrderQueryDTO>();
            }
            var model = WmsAutoMapper.Mapper.Map<List<v_shipping_list>, List<ShippingOrderQueryDTO>>(orderSystemResult);
            //筛选出确认节点的数据
            var sureNodeList = _repo
                .GetByQuery<shipping_process_list>(x => x.EXECUTE_OPSTEP_SC == 170 && x.PROCESS_STATUS == 10);
            // Removes the orders that have no process row at step 170 with status 10.
            model.RemoveAll(x => sureNodeList.FindAll(d => d.ORDER_ID == x.SHIPPING_ORDER_ID).Count == 0);

            var orderIds = model.Select(p => p.SHIPPING_ORDER_ID).ToList();
            // Line counts are computed in memory after the projected rows are fetched. Orders
            // without detail rows keep their mapped LINE_COUNT.
            var detailQuery = _repo.GetQueryableByQuery<shipping_order_detail>(p => orderIds.Contains(p.SHIPPING_ORDER_ID), false);
            var detailGroup = detailQuery.Select(s => new
            {
                s.SHIPPING_ORDER_ID,
                s.LINE_ID
            }).ToList().GroupBy(g => g.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.Count());
            foreach (var query in model)
            {
                if (detailGroup.ContainsKey(query.SHIPPING_ORDER_ID))
                {
                    query.LINE_COUNT = detailGroup[query.SHIPPING_ORDER_ID];
                }
            }
            // Returns the newest orders first.
            return model.OrderByDescending(x => x.CREATED_DATE).ToList();
        }

        /// <summary>
        /// 批量取消出库单
        /// </summary>
        /// <param name="orderId">出库单Id列表</param>
        /// <param name="wh">仓库中间件</param>
        /// <returns></returns>
        public string CancelShippingOrder(string orderId, WHConfigQueryDTO wh)
        {
            // wh is passed by ref, so the container call may replace it, and whatever wh holds
            // afterwards is what the status update receives.
            var serivice = UnityTool.GetUnityContainer(ref wh).Resolve<OutboundInfoService>();
            // Empty entries are dropped, so "a,,b" yields two ids.
            var orderIdArr = orderId.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Each id is wrapped in a one-element object array for the status update call.
            var orderIdList = orderIdArr.ToList().Select(s => new object[] { s }).ToList();
            return serivice.ShippingOrderStatusUpdate(orderIdList, CommonStatus.Cancelled, wh);
    }
        /// <summary>
        /// 检查货主的出库流程配置
        /// </summary>
        /// <param name="OwnerId"></param>
        /// <param name="ORDER_TYPE_DESCR"></param>
        public void CheckOwnerOpSetting(string OwnerId, string ORDER_TYPE_DESCR)
        {
            // The setting is matched by owner and order type description, and the method throws if
            // none exists.
            var ownerSetting = _repo.GetByQuery<owner_op_setting>(x => x.OWNER_ID == OwnerId && x.ORDER_TYPE_DESCR == ORDER_TYPE_DESCR, true, false);
            if (ownerSetting.Count == 0)
            {
                throw new BusinessException("该货主没有此订单类型的出库流程设置");
            }
            else
            {
                // Only the first matching setting's custom process row is checked.
                var ownerSettingUdf = _repo.GetByQuery<owner_op_setting_udf>(x => x.OOPS_GUID == ownerSetting.First().OOPS_GUID, true, false).FirstOrDefault();
                if (ownerSettingUdf == null)
                    throw new BusinessException("该货主没有自定义流程");
                else
                {
                    // The step code must be "170" and the description must be "确认". A mismatch in
                    // either one throws.
                    if ((ownerSettingUdf.EXECUTE_STEP_CODE != "170") || (ownerSettingUdf.EXECUTE_STEP_DESCR != "确认"))
                        throw new BusinessException("该货主没有确认节点");
                }
            }
        }
        public void ConfirmAudit(string ids)
        {
            // There is no RemoveEmptyEntries here. An empty string therefore gives one empty id
            // and passes the check below, and only null ids throws "no data".
            var orderIds = ids?.Split(',')?.ToList();
            if (orderIds == null || !orderIds.Any())
                throw new BusinessException("no data");

            // The cache is filled once for all ids, and each order is then registered before it is
            // audited.
            var cache = _unity.Resolve<CacheShippingOrderRelatedData>();
            cache.Fill(orderIds, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), null, null, null, new List<shipping_udf>());
            var msg = BuildAuditMessage();
            var failures = new List<string>();
            foreach (var id in orderIds)
            {
                try
                {
                    cache.Register(id);
                    AuditOrder(cache, msg);
                    // Each order is committed on its own, so orders that succeed stay saved even
                    // when a later order fails.
                    _unitofWork.Commit();
                }
                catch (Exception exception)
                {
                    // Reset drops the failed order's pending changes so they are not committed
                    // with the next order. The loop then moves on after logging the stack trace,
                    // and the failed orders are reported once the loop ends.
                    _unitofWork.Reset();
                    Quantum.FrameWorkCore.Log.LogEx.LogError(exception.StackTrace);
                    failures.Add($"{id}:{exception.Message}");
                }
            }
            // All failures are reported together as "id:message" entries joined by semicolons.
            if (failures.Any())
                throw new BusinessException(string.Join(";", failures));
        }

    }
}
