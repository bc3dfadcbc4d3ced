/*
 * Searches shipping waves and lists a wave's per-SKU quantities, with both searches limited by the
 * user's area permissions. SearchShippingWave turns permitted shipping order ids into wave ids
 * through wave_detail rows. It adds them as an In condition on WAVE_ID before calling the wave
 * service, then sets description fields on each result. SearchShippingWaveSkuDetail narrows the
 * wave's orders to permitted ids and queries order details, and container details if asked, with
 * the same conditions. It builds one row per order detail line, with unpicked quantity taken as
 * picked minus container quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using AutoMapper;
using Quantum.Framework;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework.ServiceInterface.Service;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public List<WaveQueryDTO> SearchShippingWave(SearchParameters searchParameters, List<string> orderids = null)
        {
            // A null argument becomes empty parameters, so the WAVE_ID condition added later
            // always has a query model to join.
            if (searchParameters == null)
            {
                searchParameters = new SearchParameters();
            }

            IShippingWaveService shippingWaveService = unity.Resolve<IShippingWaveService>();
            CrudRepositoryBase crudRepository = unity.Resolve<CrudRepositoryBase>();

            #region 权限控制

            // The permission lookups run only when the caller passes no order ids; a list the
            // caller supplies is used as given.
            if (orderids == null)
            {
                //拥有的库区权限
                var haveList = UserLisenceMethod.RenUserLisenceKeyID<SCM.WMS7.Model.Models.wave_detail>("PK", unity.Resolve<WHConfigQueryDTO>(), null, null,null);
                if (haveList != null)
                {
                    // The list is created here only when the first lookup returns something;
                    // otherwise the second lookup may create it.
                    orderids = orderids == null ? new List<string>() : orderids;
                    orderids.AddRange(haveList);
                }

                var addList = CommonMethod.ExecAddAuthAreaOrLocByOrderID("PK", unity.Resolve<WHConfigQueryDTO>(), null, null, null, null, AreaAuthFilterLevel.intent);
                if (addList != null)
                {
                    orderids = orderids == null ? new List<string>() : orderids;
                    // Union also drops duplicates, both between the two lists and within each one.
                    orderids = orderids.Union(addList).ToList();
                }
            }

            #endregion

            // If both lookups returned null, orderids stays null and no WAVE_ID condition is added
            // to the search.
            if (orderids != null)
            {
                List<string> waveids = new List<string>();

                List<List<string>> oidlists = new List<List<string>>();

                var skip = 0;
                // Large id lists are split into chunks of 1000 for the Contains query. For
                // example, 2300 ids give chunks of 1000, 1000 and 300. The loop stops after 300
                // because it is below 500. With 2500 ids the last chunk is exactly 500, so one
                // more pass reads an empty chunk and stops there.
                if (orderids.Count > 1000)
                {
                    while (true)
                    {
                        var oids = orderids.Skip(skip * 1000).Take(1000).ToList();
                        if (oids.Count == 0)
                        {
                            break;
                        }
                        oidlists.Add(oids);
                        if (oids.Count < 500)
                        {
                            break;
                        }
                        skip++;
                    }
                }
                else
                {
                    oidlists.Add(orderids);
                }

                foreach (var oids in oidlists)
                {
                    waveids.AddRange(crudRepository.GetQueryableByQuery<wave_detail>(
                            q => oids.Contains(q.SHIPPING_ORDER_ID)).Select(q => q.WAVE_ID).Distinct().ToList());
                }

                // The same wave can appear across several chunks, so duplicates are removed again
                // after merging.
                waveids = waveids.Distinct().ToList();

                searchParameters.QueryModel.Items.Add(new ConditionItem("WAVE_ID", QueryMethod.In,waveids.ToArray()));
            }

            List<WaveQueryDTO> reuslt = shippingWaveService.Search(searchParameters);
            if (reuslt.Any())
            {
                reuslt.ForEach(item =>
                {
                    // Descriptions are set item by item through the container, using the "_DESC"
                    // suffix.
                    CommonMethod.SetConvertDescription<WaveQueryDTO>(item, unity, "_DESC");
                });                
            }
            return reuslt;
        }


        public List<ShippingWaveSkuDetailDTO> SearchShippingWaveSkuDetail(string waveId, string skuId, bool includeShippingContainerQty, PageInfo pageInfo)
        {
            List<ShippingWaveSkuDetailDTO> result = new List<ShippingWaveSkuDetailDTO>();

            var shippingWaveSkuDetails = unity.Resolve<IShippingWaveService>().GetDetails(waveId);

            List<string> shippingOrderIds = shippingWaveSkuDetails.Select(n => n.SHIPPING_ORDER_ID).ToList();

            #region 权限控制

                //拥有的库区权限
                var haveList = UserLisenceMethod.RenUserLisenceKeyID<SCM.WMS7.Model.Models.wave_detail>("PK", unity.Resolve<WHConfigQueryDTO>(), null, null, null);
                if (haveList != null)
                {
                // This keeps only the wave's orders the user has rights to. A null permission
                // result leaves every order of the wave in place.
                shippingOrderIds = shippingOrderIds.Where(w => haveList.Contains(w)).ToList();
                }


            #endregion

            #region 构造查询订单的条件

            IShippingService shippingService = unity.Resolve<IShippingService>();
            List<ConditionItem> conditionItems = new List<ConditionItem>()
            {
                new ConditionItem()
                {
                    Field="SHIPPING_ORDER_ID",
                    Method=QueryMethod.In,
                    Value=shippingOrderIds
                }

            };

            if (!string.IsNullOrEmpty(skuId))
            {
                string ownerId = null;
                // The owner comes from the first wave detail. An empty wave passes a null owner to
                // the barcode lookup.
                if (shippingWaveSkuDetails.Count > 0)
                {
                    ownerId = shippingWaveSkuDetails.First().OWNER_ID;
                }

                // The typed value is resolved to SKU ids and added as a second In condition on
                // both detail queries.
                List<string> skuIds = GetSkuIdBySkuBarcode(ownerId,skuId);
                conditionItems.Add(new ConditionItem()
                {
                    Field = "SKU_ID",
                    Method = QueryMethod.In,
                    Value = skuIds
                });
            }

            // A page size of 9999 is used so that all detail lines can be fetched in one call.
            List<ShippingOrderDetailQueryDTO> shippingOrderDetails = shippingService.SearchDetail(CommonMethod.BuildSearchParameters(9999, conditionItems.ToArray()));

            List<ShippingContainerDetailQueryDTO> shippingContainerDetails = null;

            if (includeShippingContainerQty)
            {
                IShippingContainerService shippingContainerService = unity.Resolve<IShippingContainerService>();

                // The container query reuses the order and SKU conditions, so its rows line up
                // with the order detail rows.
                shippingContainerDetails = shippingContainerService.SearchDetail(CommonMethod.BuildSearchParameters(9999, conditionItems.ToArray()));
            }

            #endregion

            foreach (var shippingWaveOrder in shippingWaveSkuDetails)
            {
                // Order details are matched to wave rows by order id. Orders removed by the
                // permission filter have no details and produce no rows.
                foreach (ShippingOrderDetailQueryDTO shippingDetail in shippingOrderDetails.Where(n => n.SHIPPING_ORDER_ID == shippingWaveOrder.SHIPPING_ORDER_ID))
                {
                    ShippingWaveSkuDetailDTO temp = new ShippingWaveSkuDetailDTO()
                    {
                        OWNER_ID = shippingWaveOrder.OWNER_ID,
                        SKU_OWNER_ID = shippingWaveOrder.OWNER_ID,
                        CUSTOMER_ID = shippingWaveOrder.CUSTOMER_ID,
                        CUSTOMER_NAME = shippingWaveOrder.CUSTOMER_NAME,
                        SKU_ID = shippingDetail.SKU_ID,
                        SKU_NAME = shippingDetail.SKU_NAME,
                        PACK_ID = shippingDetail.PACK_ID,
                        PACK_QTY = shippingDetail.PACK_QTY,
                        UOM_ID = shippingDetail.UOM_ID,
                        ORDER_QTY = shippingDetail.ORDER_QTY,
                        ALLOCATED_QTY = shippingDetail.ALLOCATED_QTY,
                        PICKED_QTY = shippingDetail.PICKED_QTY,
                        SHIPPED_QTY = shippingDetail.SHIPPED_QTY,
                        
                    };

                    if (shippingContainerDetails != null)
                    {
                        // Container quantities are summed per order and SKU, with null quantities
                        // counted as 0.
                        temp.SCONTAINER_QTY = shippingContainerDetails.Where(n => n.SHIPPING_ORDER_ID == shippingDetail.SHIPPING_ORDER_ID && n.SKU_ID == shippingDetail.SKU_ID).Sum(n => n.SCONTAINER_QTY ?? 0);
                    }
                    // For example, picked 10 with 4 already in containers gives unpicked 6.
                    temp.UNPICKED_QTY = temp.PICKED_QTY - temp.SCONTAINER_QTY;

                    result.Add(temp);
                }
            }

            // The rows are sorted by the sort field taken from pageInfo.
            return result.OrderByType(CommonMethod.SplitSortField(pageInfo));
        }

    }
}
