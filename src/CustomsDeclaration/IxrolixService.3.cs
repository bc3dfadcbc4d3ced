using Quantum.DBComponent.Expressions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.Contract.Components;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.IXROLIX;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Contracts.CommonSetting;
using SCM.WMS7.Service.Contracts.CustomsDeclaration;
using SCM.WMS7.Service.Contracts.Goods;
using SCM.WMS7.Service.Contracts.ShippingOrderPutOn;
using SCM.WMS7.Service.Contracts.WaveManage;
using SCM.WMS7.Service.Contracts.Work.ShippingPick;
using SCM.WMS7.Service.Work.Interface;
using System;
using SCM.WMS7.DTO.Enum;  
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class IxrolixService
    {
        public void SetSearchDto(OrderStockupScanQRDTO SearchDto)
        {
            _searchDto = SearchDto;
        }

        private void AddStockupSkuSearch(SearchParameters searchWhere)
        {
            // Nothing is added when the query has no items, so a search with no conditions stays
            // unfiltered by SKU.
            if (_searchDto == null || searchWhere == null || searchWhere.QueryModel == null || searchWhere.QueryModel.Items == null || !searchWhere.QueryModel.Items.Any())
            {
                return;
            }

            searchWhere.QueryModel.Items.Add(new ConditionItem
            {
                Field = nameof(_searchDto.SKU_ID),
                Method = QueryMethod.EQUAL,
                Value = _searchDto.SKU_ID
            });
        }

#if CANNOT_COMPILE // never called; SetStockupSearch is written nowhere in the tree
        public List<ShippingStockupDetailQueryDTO> SearchShippingStockupDetails(SearchParameters stockupparameters, List<string> orderIds,bool isNext,string loc)
        {
            if (orderIds == null || orderIds.Count == 0)
            {
                throw new ArgumentNullException(nameof(orderIds));
            }
            
            // Licence and area or location restrictions are added to the same parameters before
            // the SKU filter and before the main query, so every later query in this method
            // carries them.
            UserLisenceMethod.UserLisenceSearch<shipping_stockup_detail>("PK", stockupparameters, _whModel);
            CommonMethod.SearchAddAuthAreaOrLoc<shipping_stockup_detail>(stockupparameters, _whModel);

            if (_searchDto != null)
            {
                AddStockupSkuSearch(stockupparameters);
            }


            //索引条码托盘校验
            if (_searchDto != null && !string.IsNullOrEmpty(_searchDto.LPN_ID))
            {
                // Only stock with free quantity counts: INV_QTY minus allocated, picked, putaway
                // and hold must be above zero. For example, 10 - 4 - 3 - 0 - 3 = 0 excludes the
                // row.
                var lpnPick = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(p => p.LPN_ID == _searchDto.LPN_ID && p.INV_QTY - p.ALLOCATED_QTY - p.PICKED_QTY - p.PUTAWAY_QTY - p.HOLD_QTY > 0, false).ToList();

                if (!StringHelper.IsEmpty(lpnPick))
                {
                    //判断货位明细是否为拣货货位
                    var locDetail = _repo.GetByID<location>(lpnPick.FirstOrDefault().LOC);
                    //判断托盘，货位信息
                    if (locDetail != null && !string.IsNullOrEmpty(locDetail.LOC_USAGE_SC))
                    {
                        // A location with no LOC_USAGE_SC passes; only a set usage other than
                        // PieceLoc rejects the pallet.
                        if (!"PieceLoc".Equals(locDetail.LOC_USAGE_SC))
                        {
                            throw new BusinessException(C.R($"托盘:{ _searchDto.LPN_ID} 不符合条件,请从拣货货位拣货"));
                        }
                    }
                }
            }
            var datas = _repo.GetQueryableByQuery<shipping_stockup_detail>(q => true, false).Where(stockupparameters.QueryModel, "").ToList();
            // A non-empty result with nothing left to pick also returns null, not an empty list,
            // so callers must check for null as well as empty.
            if (!datas.Any() || !datas.Any(a => a.STOCKUP_QTY - a.PICKED_QTY > 0))
            {

                return null;
            }

            if (_searchDto != null)
            {
                // Only the first order id decides the wave; the other ids passed in are not looked
                // up.
                var orderId = orderIds.First();
                var waveId = _repo.GetQueryableByQuery<shipping_order>(n => n.SHIPPING_ORDER_ID == orderId, false).Select(n => n.WAVE_ID).FirstOrDefault();
                if (string.IsNullOrEmpty(waveId))
                {
                    SetStockupSearch(ref stockupparameters);
                }
                else
                {
                    // Both branches call SetStockupSearch first, so the wave branch only adds the
                    // wave order filter on top of it.
                    SetStockupSearch(ref stockupparameters);
                    var orderIdsWave = _repo.GetQueryableByQuery<wave_detail>(n => n.WAVE_ID == waveId, false).Select(n => n.SHIPPING_ORDER_ID).ToList();
                    // The new parameters share the same Items list, so setting the order condition
                    // below also changes stockupparameters.QueryModel, which the existence check
                    // then queries.
                    var stockupWaveMerge = new SearchParameters
                    {
                        QueryModel = new QueryModel
                        {
                            Items = stockupparameters.QueryModel.Items
                        }
                    };

                    // An existing order-id condition is reused and turned into an IN over every
                    // order in the wave, so lines from sibling orders in the same wave count.
                    var orderItem = stockupWaveMerge.QueryModel.Items.FirstOrDefault(n => n.Field == nameof(shipping_stockup_detail.SHIPPING_ORDER_ID));
                    if (orderItem == null)
                    {
                        orderItem = new ConditionItem
                        {
                            Field = nameof(shipping_stockup_detail.SHIPPING_ORDER_ID),
                        };
                        stockupWaveMerge.QueryModel.Items.Add(orderItem);
                    }

                    orderItem.Method = QueryMethod.IN;
                    orderItem.Value = orderIdsWave;

                    // An empty list, not null, tells the caller the whole wave has nothing left to
                    // pick, unlike the null returned above for this order's own lines.
                    if (!_repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.STOCKUP_QTY > n.PICKED_QTY, false).Where(stockupparameters.QueryModel, "").Any())
                    {
                        return new List<ShippingStockupDetailQueryDTO>();
                    }
                }
            }

            var mainResult = SortByPickLogicalLoc(WmsAutoMapper.Mapper.Map<List<shipping_stockup_detail>, List<ShippingStockupDetailQueryDTO>>(datas));
            if (!string.IsNullOrEmpty(loc))
            {
                var result = FormatDatasByLoc(mainResult, loc);
                if (isNext)
                {
                    mainResult = result.Item2;
                }
                else
                {
                    mainResult = result.Item1;
                }
            }
            else
            {
                // Safe from an empty sequence only because the check above guarantees at least one
                // line with STOCKUP_QTY above PICKED_QTY. The first such line in sorted order sets
                // the single location returned.
                var nowLoc = mainResult.First(f => f.STOCKUP_QTY - f.PICKED_QTY > 0).LOC;
                mainResult = mainResult.Where(w => w.LOC == nowLoc).ToList();
            }

           
            if (!StringHelper.IsEmpty(mainResult))
            {
                // orderIds is reassigned to the orders left after the location filter, so customer
                // lookup only covers shown lines.
                orderIds = mainResult.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var ownerids = mainResult.Select(s => s.OWNER_ID).Distinct().ToList();
                var skuIds = mainResult.Select(s => s.SKU_ID).Distinct().ToList();
                var skuNames = _repo.GetByQuery<sku>(q => ownerids.Contains(q.OWNER_ID) && skuIds.Contains(q.SKU_ID), true, false);
                var orderDatas = _repo.GetByQuery<shipping_trade_partner>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true, false);


                // Lines whose order has no trade partner keep their existing customer fields; the
                // same holds for SKU names below.
                foreach (var item in mainResult.GroupBy(g => g.SHIPPING_ORDER_ID))
                {
                    var orderData = orderDatas.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.Key);
                    if (orderData != null)
                    {
                        item.ToList().ForEach(f =>
                        {
                            f.CUSTOMER_ID = orderData.CUSTOMER_ID;
                            f.CUSTOMER_NAME = orderData.CUSTOMER_NAME;
                        });
                    }
                }
                foreach (var item in mainResult.GroupBy(g => new { g.OWNER_ID, g.SKU_ID }))
                {
                    var skuData = skuNames.FirstOrDefault(f => f.OWNER_ID == item.Key.OWNER_ID && f.SKU_ID == item.Key.SKU_ID);
                    if (skuData != null)
                    {
                        item.ToList().ForEach(f =>
                        {
                            f.SKU_NAME = skuData.SKU_NAME;
                        });
                    }
                }
            }

            return mainResult ?? new List<ShippingStockupDetailQueryDTO>();
        }
#endif

        /// <summary>
        /// 按拣货逻辑，默里货位排名排序
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public List<ShippingStockupDetailQueryDTO> SortByPickLogicalLoc(List<ShippingStockupDetailQueryDTO> datas)
        {
            // Null or empty input is returned as is, so the result can be null.
            if (datas == null || !datas.Any())
            {
                return datas;
            }

            var result = new List<ShippingStockupDetailQueryDTO>();
            var locIds = datas.Select(s => s.LOC).Distinct().ToList();
            var locs = _repo.GetByQuery<location>(q => locIds.Contains(q.LOC), true, false);
            foreach (var item in datas)
            {
                var loc = locs.FirstOrDefault(f => f.LOC == item.LOC);
                if (loc != null)
                {
                    item.PK_LOGICAL_LOC = loc.PK_LOGICAL_LOC;
                }
            }
            // Lines whose location has a logical pick location come first, in ordinal order of
            // that value; lines without one follow in their incoming order. Example: "B02", null,
            // "A10" gives "A10", "B02", null.
            result.AddRange(datas.Where(w => !string.IsNullOrEmpty(w.PK_LOGICAL_LOC)).OrderBy(o => o.PK_LOGICAL_LOC));
            result.AddRange(datas.Where(w => string.IsNullOrEmpty(w.PK_LOGICAL_LOC)));
            return result;
        }
	}
}
