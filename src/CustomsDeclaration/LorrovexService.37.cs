using Quantum.FrameWorkCore.BaseClass.Service;
using AutoMapper;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// 获取装车计划明细
        /// </summary>
        public List<object> GetPlanDetails(List<string> loadIds)
        {
            var results = new List<object>();
            var planDetails = _repo.GetByQuery<load_plan_detail>(n => loadIds.Contains(n.LOAD_ID));
            var loadOrders = _repo.GetByIDs<load_order>(c => c.LOAD_ID, loadIds);
            var isLocDistrLocSupport = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10125");
            var distinctCustomerIds = planDetails.Select(s => s.CUSTOMER_ID).Distinct().ToList();
            var sql = $"select CUSTOMER_ID,LOC_CONVERGE from shipping_container where CUSTOMER_ID in @CustomerIds and STATUS={ShippingContainerStatus.Review} GROUP BY CUSTOMER_ID,LOC_CONVERGE";
            var customerContainerDicts = _repo.SqlQuery<ShippingContainerQueryDTO>(sql, new { CustomerIds = distinctCustomerIds }).GroupBy(g => g.CUSTOMER_ID).ToDictionary(n => n.Key, n => n.Select(p => p.LOC_CONVERGE).Distinct().ToList());

            foreach (var item in planDetails)
            {
                var areaIds = new List<string>();
                if (customerContainerDicts.ContainsKey(item.CUSTOMER_ID) && isLocDistrLocSupport)
                {
                    areaIds = customerContainerDicts[item.CUSTOMER_ID].OrderBy(n => n).ToList();
                }
                var shippingCaseCount = 0;
                var loadOrder = loadOrders.FirstOrDefault(c => c.LOAD_ID == item.LOAD_ID);
                if (loadOrder != null && !string.IsNullOrEmpty(loadOrder.EXTERNAL_ORDER_ID))
                {
                    var soIds = loadOrder.EXTERNAL_ORDER_ID.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    var shippingOrderIds = _repo.GetByQuery<shipping_order>(c => soIds.Contains(c.SO_ID)).Select(c => c.SHIPPING_ORDER_ID).ToList();
                    var shippingContainerIds = _repo.GetByQuery<shipping_container_detail>(c => shippingOrderIds.Contains(c.SHIPPING_ORDER_ID)).Select(c => c.SHIPPING_CONTAINER_ID).Distinct().ToList();
                    shippingCaseCount = _repo.GetByQuery<shipping_container>(c => c.STATUS == ShippingContainerStatus.Review && string.IsNullOrEmpty(c.LOAD_ID) && shippingContainerIds.Contains(c.SHIPPING_CONTAINER_ID)).Count();
                }
                results.Add(new { item.LOAD_ID, item.LINE_ID, item.CUSTOMER_ID, item.CUSTOMER_NAME, AREA_IDS = areaIds, AVAIL_QTY = shippingCaseCount, loadOrder?.EXTERNAL_ORDER_ID });
            }
            return results;
        }


        private void CheckContainerStatus(string containerId)
        {
            if (_repo.GetQueryableByQuery<shipping_container>(c => c.SHIPPING_CONTAINER_ID == containerId || c.LPN_NO == containerId).Any(x => x.STATUS == ShippingContainerStatus.Load))
            {
                throw new BusinessException(C.R("当前容器已经发运装车，不能再次装车"));
            }
        }

#if CANNOT_COMPILE // never called; BatchShippingContainerLoad is written nowhere in the tree
        /// <summary>
        /// 面单装车
        /// </summary>
        public int ShippingContainerBatchLoad(List<string> loadIds, string vinNumber, string containerId, bool isCompleteLoad = false)
        {
            CheckContainerStatus(containerId);
            List<shipping_container> shippingContainers = new List<shipping_container>();
            var queryable = _repo.GetQueryableByQuery<shipping_container>(c => c.STATUS == ShippingContainerStatus.Review, false);
            var aa = queryable.Where(c => c.SHIPPING_CONTAINER_ID == containerId);
            if (aa.Any())
            {
                shippingContainers = aa.ToList();
            }
            else
            {
                shippingContainers = queryable.Where(c => c.LPN_NO == containerId).ToList();
                if (shippingContainers.Count == 0)
                {
                    throw new BusinessException(C.R("未找到该发运容器"));
                }
            }
            var emptyAreaConvergeShippingContainers = shippingContainers.Where(c => string.IsNullOrEmpty(c.LOC_CONVERGE))?.ToList();
            if (emptyAreaConvergeShippingContainers != null && emptyAreaConvergeShippingContainers.Any())
            {
                throw new BusinessException(string.Format(C.R("发车区域不能为空:{0}"), string.Join(',', emptyAreaConvergeShippingContainers.Select(x => x.SHIPPING_CONTAINER_ID).ToList())));
            }
            var caseIds = shippingContainers.Select(c => c.SHIPPING_CONTAINER_ID).ToList();
            var serialNos = _repo.GetByQuery<tally_packing_actual_detail>(c => caseIds.Contains(c.CASE_ID)).Where(c => !string.IsNullOrEmpty(c.SERIAL_NO)).Select(c => c.SERIAL_NO).ToList();
            var invSerials = _repo.GetByQuery<inv_serial>(c => serialNos.Contains(c.SERIAL_NO) && c.SERIAL_STATUS == InvSerialStatus.SHIP);
            if (invSerials.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("{0}已经发货"), string.Join(',', invSerials.Select(x => x.SERIAL_NO).ToList())));
            }
            var customerIds = shippingContainers.Select(c => c.CUSTOMER_ID).ToList();
            var loadPlans = _repo.GetByQuery<load_plan_detail>(c => customerIds.Contains(c.CUSTOMER_ID) && loadIds.Contains(c.LOAD_ID));
            if (loadPlans.Count == 0)
            {
                throw new BusinessException(C.R("未库存找到该箱号对应的客户"));
            }
            if (loadPlans.Any(c => string.IsNullOrEmpty(c.O_UDF1)))
            {
                if (loadPlans.Any(c => !string.IsNullOrEmpty(c.O_UDF1)))
                {
                    throw new BusinessException(C.R("集装箱混拼不能一部分有关口，一部分无关口"));
                }
            }

            bool isIeList = !string.IsNullOrEmpty(loadPlans[0].O_UDF1);
            if (isIeList)
            {
                var shippingContainerIds = shippingContainers.Select(c => c.SHIPPING_CONTAINER_ID).ToList();
                var containerDetails = _repo.GetByQuery<shipping_container_detail>(c => shippingContainerIds.Contains(c.SHIPPING_CONTAINER_ID));
                var exOrderIds = containerDetails.Select(c => c.EXTERNAL_ORDER_ID).Distinct().ToList();
                if (!loadPlans.Any(c => exOrderIds.Contains(c.O_UDF1)))
                {
                    throw new BusinessException(C.R(""));
                }
            }
            var dtos = WmsAutoMapper.Mapper.Map<List<shipping_container>, List<ShippingContainerQueryDTO>>(shippingContainers);

            var loadOrdersQueryable = _repo.GetQueryableByQuery<load_order>(c => loadIds.Contains(c.LOAD_ID) && c.LOAD_MODE!="0", false);
            var loadOrderIds = new List<string>();
            if (isIeList)
            {
                loadOrderIds = loadPlans.Select(c => c.LOAD_ID).Distinct().ToList();
            }
            else
            {
                loadOrderIds = loadOrdersQueryable.OrderBy(c => c.TOTAL_LOAD_CASE_QTY).Select(c => c.LOAD_ID).ToList();
            }
            
            foreach (var item in loadOrderIds)
            {
                var customerId = loadPlans.Where(c => c.LOAD_ID == item).Select(c => c.CUSTOMER_ID).ToList();
                var subDtos = dtos.Where(c => customerId.Contains(c.CUSTOMER_ID)).ToList();
                if (isIeList)
                {
                    var external_order_id = loadPlans.Where(c => c.LOAD_ID == item).Select(c => c.O_UDF1).Distinct().ToList();
                    var containerIds = _repo.GetByQuery<shipping_container_detail>(c => external_order_id.Contains(c.EXTERNAL_ORDER_ID)).Select(c => c.SHIPPING_CONTAINER_ID).Distinct().ToList();
                    subDtos = subDtos.Where(c => containerIds.Contains(c.SHIPPING_CONTAINER_ID)).ToList();
                }

                if (subDtos.Count > 0)
                {
                    BatchShippingContainerLoad(subDtos, new List<string>() { item }, vinNumber, isCompleteLoad);
                    var containerIds = subDtos.Select(c => c.SHIPPING_CONTAINER_ID).ToList();
                    dtos = dtos.Where(c => !containerIds.Contains(c.SHIPPING_CONTAINER_ID)).ToList();
                }
            }
            if (!loadOrdersQueryable.Any())
            {
                return 0;
            }
            return _repo.GetByQuery<load_order_detail>(n => loadIds.Contains(n.LOAD_ID)).Select(n => n.SHIPPING_CONTAINER_ID).Distinct().Count();
        }
#endif
    }
}
