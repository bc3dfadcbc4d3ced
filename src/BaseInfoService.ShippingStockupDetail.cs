/*
 * Builds the stock-up (picking) lines and the matching shipping order list for a set of shipping
 * order ids. GetShippingStockupDetail loads wave stock-up details and attaches each line's logical
 * zone. It sorts them, overlays lot and original-quantity data from the order tables, maps them to
 * lot-SKU rows, and fills pack unit and names from SKU and pack records. It then moves
 * Pallet-class lines to the end and copies stop, customer and door from the shipping list view.
 * GetStockupShippingOrderList selects orders, sorted by door then stop, and on request attaches
 * their non-pallet lines with a pallet pack quantity. Both methods resolve their services from the
 * container on every call.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础资料服务
    /// </summary>
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns an empty list when orderIds is empty or no stock-up details exist; a null
        /// orderIds throws on Count. The steps run in a fixed order: sorting happens before the
        /// order-table overlay, and the location sort runs after it.
        /// </summary>
        public List<ShippingStockupDetailLotSkuDTO> GetShippingStockupDetail(List<string> orderIds, string nextLoc, string packLevel, string pickLoc, string skuid, List<string> locUsages)
        {
            IWaveStockupService _waveStockup = this.unity.Resolve<IWaveStockupService>();
            ILocationService _locationService = this.unity.Resolve<ILocationService>();
            CrudRepositoryBase reposity = this.unity.Resolve<CrudRepositoryBase>();

            List<ShippingStockupDetailLotSkuDTO> stockupSkuDetails = new List<ShippingStockupDetailLotSkuDTO>();

            if (orderIds.Count > 0)
            {
                //获取明细信息
                List<ShippingStockupDetailQueryDTO> stockupDetails = _waveStockup.GetDetails(orderIds, "", null);

                if (!StringHelper.IsEmpty(stockupDetails))
                {
                    #region 赋值逻辑库区信息

                    // Locations are fetched once for the distinct LOC values and matched in
                    // memory. A line keeps its existing PK_LOGICAL_LOC when its location is
                    // missing or has an empty logical zone.
                    List<string> locs = stockupDetails.Select(n => n.LOC).Distinct().ToList();
                    List<LocationQueryDTO> locList = _locationService.GetLocationDtoList("", "", locs);
                    foreach (ShippingStockupDetailQueryDTO stockupDetail in stockupDetails)
                    {
                        LocationQueryDTO location = locList.FirstOrDefault(n => n.LOC == stockupDetail.LOC);
                        if (location != null && !string.IsNullOrEmpty(location.PK_LOGICAL_LOC))
                        {
                            stockupDetail.PK_LOGICAL_LOC = location.PK_LOGICAL_LOC;
                        }
                    }

                    #endregion 赋值逻辑库区信息
                    //按打印检拣单详细排序方式排序
                    stockupDetails = SortShippingStockupDetails(stockupDetails, "", null);
                    if (!StringHelper.IsEmpty(stockupDetails))
                    {
                        // The distinct order ids drive both the detail-lot query and the
                        // order-detail query below.
                        List<string> sids = stockupDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        //获取大包信息
                        List<shipping_detail_lot> shDetailLotList = reposity.GetByQuery<shipping_detail_lot>(s => sids.Contains(s.SHIPPING_ORDER_ID), true);
                        if (!StringHelper.IsEmpty(shDetailLotList))
                        {
                            stockupDetails.ForEach(f =>
                            {
                                // A lot row belongs to a stock-up line when the order id matches
                                // and its LINE_ID equals the line's ORDER_LINE_ID; Find takes the
                                // first such row.
                                var detailLot = shDetailLotList.Find(x => x.SHIPPING_ORDER_ID == f.SHIPPING_ORDER_ID && x.LINE_ID == f.ORDER_LINE_ID);
                                // A snapshot is taken before the lot row is mapped onto the line,
                                // because that mapping can overwrite same-named fields. LINE_ID,
                                // EXTERNAL_LOT and LOT_ATTR01 are then put back from the snapshot,
                                // so the stock-up values win for those three.
                                var tempdetail = WmsAutoMapper.Mapper.Map(f, new ShippingStockupDetailQueryDTO());
                                if (detailLot != null)
                                {
                                    WmsAutoMapper.Mapper.Map(detailLot, f);
                                    f.LINE_ID = tempdetail.LINE_ID;
                                    f.EXTERNAL_LOT = tempdetail.EXTERNAL_LOT;
                                    f.LOT_ATTR01 = tempdetail.LOT_ATTR01;
                                }
                            });
                        }
                        List<shipping_order_detail> shDetailList = reposity.GetByQuery<shipping_order_detail>(s => sids.Contains(s.SHIPPING_ORDER_ID), true);
                        if (!StringHelper.IsEmpty(shDetailList))
                        {
                            stockupDetails.ForEach(f =>
                            {
                                // Lines without a matching order detail keep whatever ORIGINAL_QTY
                                // they already had.
                                var detail = shDetailList.Find(x => x.SHIPPING_ORDER_ID == f.SHIPPING_ORDER_ID && x.LINE_ID == f.ORDER_LINE_ID);
                                if (detail != null)
                                {
                                    f.ORIGINAL_QTY = detail.ORIGINAL_QTY;
                                }
                            });
                        }
                    }

                    // The pick-location sort runs only when nextLoc is given; skuid is passed
                    // through to it.
                    if (!StringHelper.IsEmpty(stockupDetails) && !string.IsNullOrEmpty(nextLoc))
                    {
                        //按照拣货库位排序方式排序
                        stockupDetails = SortShippingStockupDetailLoc(stockupDetails, nextLoc, skuid);
                    }
                    //转化类型
                    stockupSkuDetails = WmsAutoMapper.Mapper.Map<List<ShippingStockupDetailLotSkuDTO>>(stockupDetails);
                    if (!StringHelper.IsEmpty(stockupSkuDetails))
                    {
                        List<string> skuIds = stockupSkuDetails.Select(n => n.SKU_ID).Distinct().ToList();
                        // The SKUs are looked up for the owners of all lines, so lines of several
                        // owners each find their own SKU.
                        List<string> ownerIds = stockupDetails.Select(n => n.SKU_OWNER_ID).Distinct().ToList();

                        // The query matches any owner in ownerIds combined with any SKU id in
                        // skuIds, so it can return more rows than needed. The exact owner and SKU
                        // pairing is done per line further down.
                        List<sku> skuList = _skuCrud.GetByQuery(n => ownerIds.Contains(n.OWNER_ID) && skuIds.Contains(n.SKU_ID), true);

                        // In effect this keeps SKUs whose class is exactly "Pallet", and the
                        // comparison is case-sensitive.
                        List<sku> skuPalletList = skuList.Where(s => (s.SKU_CLASS_ID != "" || !string.IsNullOrEmpty(s.SKU_CLASS_ID)) && s.SKU_CLASS_ID == "Pallet").ToList();

                        // One pack service instance is reused for every line. SetData must be
                        // called before EAPack or GetPack, so that they reflect the current line's
                        // SKU.
                        ISkuPackService _skuPackService = this.unity.Resolve<ISkuPackService>();

                        List<string> packIds = skuList.Select(s => s.PACK_ID).Distinct().ToList();

                        List<pack> pakcList = reposity.GetByQuery<pack>(q => packIds.Contains(q.PACK_ID), true);

                        List<ShippingStockupDetailLotSkuDTO> sdtos = new List<ShippingStockupDetailLotSkuDTO>();

                        foreach (ShippingStockupDetailLotSkuDTO stockupSkuDetail in stockupSkuDetails)
                        {
                            // A line whose owner and SKU pair has no SKU record keeps its mapped
                            // UOM, pack and name values unchanged.
                            sku skuDto = skuList.FirstOrDefault(n => stockupSkuDetail.OWNER_ID == n.OWNER_ID && stockupSkuDetail.SKU_ID == n.SKU_ID);
                            if (skuDto != null)
                            {
                                _skuPackService.SetData(skuDto);

                                pack_detail pack = null;
                                // An empty packLevel selects the each-unit pack; any other value
                                // is looked up by level. A null PACK_QTY becomes 0.
                                if (string.IsNullOrEmpty(packLevel))
                                {
                                    pack = _skuPackService.EAPack;
                                }
                                else
                                {
                                    pack = _skuPackService.GetPack(packLevel);
                                }
                                stockupSkuDetail.UOM_ID = pack.UOM_ID;
                                stockupSkuDetail.PACK_QTY = pack.PACK_QTY.GetValueOrDefault();

                                stockupSkuDetail.SKU_NAME = skuDto.SKU_NAME;
                                stockupSkuDetail.PACK_ID = skuDto.PACK_ID;

                                if (!StringHelper.IsEmpty(pakcList))
                                {
                                    var packDto = pakcList.Where(s => s.PACK_ID == skuDto.PACK_ID).FirstOrDefault();
                                    if (packDto != null)
                                    {
                                        stockupSkuDetail.PACK_NAME = packDto.PACK_NAME;
                                    }
                                }
                            }

                            // Pallet-class lines are gathered here so they can be moved to the end
                            // of the result.
                            if (!StringHelper.IsEmpty(skuPalletList) && skuPalletList.FirstOrDefault(n => stockupSkuDetail.OWNER_ID == n.OWNER_ID && stockupSkuDetail.SKU_ID == n.SKU_ID) != null)
                            {
                                sdtos.Add(stockupSkuDetail);
                            }
                        }

                        // Pallet lines are removed and re-appended, which keeps their relative
                        // order. For example, A(pallet), B, C(pallet) becomes B, A, C.
                        if (!StringHelper.IsEmpty(sdtos))
                        {
                            sdtos.ForEach(s =>
                            {
                                if (stockupSkuDetails.Contains(s))
                                {
                                    stockupSkuDetails.Remove(s);
                                }
                            });

                            stockupSkuDetails.AddRange(sdtos);
                        }
                    }
                    // Stop, customer and door are copied from the shipping list view by order id.
                    // First throws InvalidOperationException if a line's order has no row in the
                    // view.
                    var orderlist = reposity.GetByIDs<v_shipping_list>(s => s.SHIPPING_ORDER_ID, orderIds);
                    stockupSkuDetails.ForEach(m =>
                    {
                        var sdto = orderlist.Where(q => q.SHIPPING_ORDER_ID == m.SHIPPING_ORDER_ID).First();
                        m.STOP = sdto.STOP;
                        m.CUSTOMER_ID = sdto.CUSTOMER_ID;
                        m.CUSTOMER_NAME = sdto.CUSTOMER_NAME;
                        m.DOOR = sdto.DOOR;
                    });
                }
            }
            return stockupSkuDetails;
        }

        /// <summary>
        /// Returns the orders matching the stock-up details, sorted by door then stop. Passing
        /// sumcols as "SHIPPING_ORDER_DETAIL" also fills each order's orderdetail, and a non-empty
        /// nextOrderId triggers a final reorder. The result is empty when orderIds is empty or no
        /// details exist.
        /// </summary>
        public List<ShippingOrderQueryDTO> GetStockupShippingOrderList(List<string> orderIds, string skuId, string pickLocId, string nextOrderId, string sumcols, List<string> locUsages)
        {
            IWaveStockupService _waveStockup = this.unity.Resolve<IWaveStockupService>();
            ILocationService _locationService = this.unity.Resolve<ILocationService>();
            IShippingService _shippingService = this.unity.Resolve<IShippingService>();
            CrudRepositoryBase reposity = this.unity.Resolve<CrudRepositoryBase>();

            List<ShippingOrderQueryDTO> sodDtos = new List<ShippingOrderQueryDTO>();
            if (orderIds.Count > 0)
            {
                //获取明细信息
                List<ShippingStockupDetailQueryDTO> stockupDetails = _waveStockup.GetDetails(orderIds, "", null);

                if (!StringHelper.IsEmpty(stockupDetails))
                {
                    // These SKU records are used later only to leave pallet-class SKUs out of the
                    // attached order lines.
                    List<string> ownerIds = stockupDetails.Select(s => s.OWNER_ID).Distinct().ToList();
                    List<string> skuIds = stockupDetails.Select(s => s.SKU_ID).Distinct().ToList();
                    List<sku> skuList = reposity.GetByQuery<sku>(q => ownerIds.Contains(q.OWNER_ID) && skuIds.Contains(q.SKU_ID), true).ToList();

                    if (!StringHelper.IsEmpty(stockupDetails))
                    {
                        SearchParameters solpara = new SearchParameters();
                        // The large page size lets the search return up to that many orders in a
                        // single page.
                        solpara.PageInfo.PageSize = 99999;

                        List<string> sids = new List<string>();
                        // The list is narrowed to orders that pick this SKU at this location only
                        // when both skuId and pickLocId are given. Otherwise every order with
                        // stock-up details is used.
                        if (!string.IsNullOrEmpty(skuId) && !string.IsNullOrEmpty(pickLocId))
                        {
                            sids = stockupDetails.Where(q => q.SKU_ID == skuId && q.LOC == pickLocId).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        }
                        else
                        {
                            sids = stockupDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        }
                        solpara.QueryModel.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.In, Value = sids.ToArray() });
                        var sodDtoLists = _shippingService.Search(solpara).ToList();
                        sodDtos = sodDtoLists.OrderBy(b => b.DOOR).ThenBy(s => s.STOP).ToList();
                    }
                    if (!StringHelper.IsEmpty(sodDtos) && sumcols == "SHIPPING_ORDER_DETAIL")
                    {
                        string[] shippingOrderIds = sodDtos.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToArray();
                        SearchParameters sodpara = new SearchParameters();
                        // Details and pack rows are each fetched in one query for all selected
                        // orders, then matched in memory per order.
                        sodpara.PageInfo.PageSize = 9999;
                        sodpara.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("SHIPPING_ORDER_ID", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In, shippingOrderIds));
                        List<ShippingOrderDetailQueryDTO> shippingOrderDetails = _shippingService.SearchDetail(sodpara);
                        string[] packids = shippingOrderDetails.Select(s => s.PACK_ID).Distinct().ToArray();
                        SearchParameters  packpara = new SearchParameters();
                        packpara.PageInfo.PageSize = 99999;
                        packpara.QueryModel.Items.Add(new ConditionItem("PACK_ID", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In, packids));
                        List<PackDetailQueryDTO> packdetaillists = GetPackDetails(packpara);
                        foreach (ShippingOrderQueryDTO shippingorderdto in sodDtos)
                        {
                            shippingorderdto.ToConvertValue<ShippingOrderQueryDTO>(true);
                            shippingorderdto.orderdetail = new List<ShippingOrderDetailQueryDTO>();
                            var details = shippingOrderDetails.Where(s => s.SHIPPING_ORDER_ID == shippingorderdto.SHIPPING_ORDER_ID).ToList();
                            var res = new List<ShippingOrderDetailQueryDTO>();
                            foreach (ShippingOrderDetailQueryDTO item in details)
                            {
                                // The class check here trims and ignores case, for example "
                                // pallet " counts as a pallet. A line whose SKU is not in skuList
                                // is kept.
                                if (skuList.Find(f => f.OWNER_ID == item.OWNER_ID && f.SKU_ID == item.SKU_ID && !string.IsNullOrWhiteSpace(f.SKU_CLASS_ID) && f.SKU_CLASS_ID.Trim().ToUpper() == "PALLET") == null)
                                {
                                    ShippingOrderDetailQueryDTO sodDetailDto = item.ToConvertValue<ShippingOrderDetailQueryDTO>();
                                    // The pallet quantity comes from the first pack-level "4" row
                                    // of the line's pack, and falls back to 1 when there is none.
                                    // For example, a level-4 row with PACK_QTY 40 gives
                                    // PALLET_PACK_QTY 40.
                                    List<PackDetailQueryDTO> pallets = packdetaillists.Where(s => s.PACK_ID == sodDetailDto.PACK_ID && s.PACK_LEVEL == "4").ToList();

                                    decimal packQty = decimal.One;
                                    if (pallets != null && pallets.Count > 0)
                                    {

                                        packQty = pallets.FirstOrDefault().PACK_QTY.GetDecValue();
                                    }

                                    sodDetailDto.PALLET_PACK_QTY = packQty;

                                    res.Add(sodDetailDto);
                                }
                            }
                            shippingorderdto.orderdetail.AddRange(res);
                        }
                    }

                    //按持久数据存储层ShippingOrderId排序
                    if (!StringHelper.IsEmpty(sodDtos) && !string.IsNullOrEmpty(nextOrderId))
                    {
                        // The reorder runs last, after the door and stop sort and after details
                        // are attached, so it decides the final order of the list.
                        sodDtos = SortShippingStockupDetailOrder(sodDtos, nextOrderId);
                    }
                }
            }
            return sodDtos;
        }
    }
}
