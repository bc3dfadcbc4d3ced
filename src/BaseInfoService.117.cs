/*
 * Builds and reorders lists of shipping order headers and stockup detail rows for picking, and
 * checks how many free rows a target LPN holds. GetNextShippingOrderList takes wave detail rows
 * for the given ids, loads the shipping order headers they point to and keeps only those with
 * quantity still open. When asked, it attaches non-pallet detail lines with a pallet pack
 * quantity, then rotates the result by door. The three Sort helpers share one pattern: sort, take
 * the distinct keys, move every key up to and including the given one to the end, then emit the
 * rows grouped by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Contract.Utility;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Common;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 获取下一个下架拣货单单头
        /// <summary>
        /// 获取下一个下架拣货单单头
        /// </summary>
        /// <param name="orderIds">拣货单</param>
        /// <param name="nextDoor">当前月台</param>
        /// <param name="sumcols">需汇总字段</param>
        /// <param name="currentDoor">在这个集合里面找指定月台的下一个拣货单</param>
        /// <returns></returns>
        public List<ShippingOrderQueryDTO> GetNextShippingOrderList(List<string> orderIds, string nextDoor, string sumcols, string currentDoor)
        {
            //匹配
            IWaveStockupService _waveService = unity.Resolve<IWaveStockupService>();
            // Services are resolved from the container on each call rather than held in fields.
            IShippingService _shipService = unity.Resolve<IShippingService>();
            CrudRepositoryBase _crud = unity.Resolve<CrudRepositoryBase>();
            var res = new List<ShippingOrderQueryDTO>();

            // An empty id list skips all work and returns an empty list.
            if (orderIds.Count > 0)
            {
                var details = _waveService.GetDetails(orderIds, null, null);
                if (!details.IsEmpty())
                {
                    var ownerIds = details.Select(s => s.OWNER_ID).Distinct().ToList();
                    var skuIds = details.Select(s => s.SKU_ID).Distinct().ToList();

                    // Sku rows are loaded once so the inner loop can search them in memory. The
                    // owner and sku filters are independent, so this can return extra rows, and
                    // the exact owner/sku pair is matched later.
                    var skus = _crud.GetByQuery<sku>(q => ownerIds.Contains(q.OWNER_ID) && skuIds.Contains(q.SKU_ID), true).ToList();

                    if (!details.IsEmpty())
                    {
                        SearchParameters search = new SearchParameters();
                        // The large page size lets a single Search call return every matching
                        // header.
                        search.PageInfo.PageSize = 99999;
                        var shippingOrderIds = details.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        search.QueryModel.Items.Add(new ConditionItem() { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.In, Value = shippingOrderIds.ToArray() });
                        // Keeps headers with open quantity. For example, ordered 10, allocated 3,
                        // picked 2 and shipped 1 leaves 4, so the header is kept; 10, 5, 5, 0
                        // leaves 0, so it is dropped.
                        res = _shipService.Search(search).Where(q => q.TOTAL_ORDER_QTY - q.TOTAL_ALLOCATED_QTY - q.TOTAL_PICKED_QTY - q.TOTAL_SHIPPED_QTY > 0).OrderBy(b => b.DOOR).ThenBy(s => s.STOP).ToList();
                    }

                    // Detail lines are attached only when sumcols is exactly this value; otherwise
                    // each header's orderdetail is left as returned by Search.
                    if (!res.IsEmpty() && sumcols == "SHIPPING_ORDER_DETAIL")
                    {
                        #region 明细列表

                        var sodIds = res.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToArray();

                        SearchParameters sodDetailSer = new SearchParameters();
                        // The detail search asks for up to 9999 rows in one page.
                        sodDetailSer.PageInfo.PageSize = 9999;
                        sodDetailSer.QueryModel.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.In, sodIds));

                        var sodDetails = _shipService.SearchDetail(sodDetailSer);
                        // Pack ids from the detail lines select which pack rows are fetched for
                        // the pallet quantity lookup.
                        var packIds = sodDetails.Select(s => s.PACK_ID).Distinct().ToArray();

                        SearchParameters packSer = new SearchParameters();
                        packSer.PageInfo.PageSize = 99999;
                        packSer.QueryModel.Items.Add(new ConditionItem("PACK_ID", QueryMethod.In, packIds));
                        var pack = this.GetPackDetails(packSer);

                        foreach (var shippingorderdto in res)
                        {
                            shippingorderdto.ToConvertValue<ShippingOrderQueryDTO>(true);
                            // Each header gets a fresh list, so any earlier contents of
                            // orderdetail are replaced.
                            shippingorderdto.orderdetail = new List<ShippingOrderDetailQueryDTO>();
                            var orderdetail = sodDetails.Where(s => s.SHIPPING_ORDER_ID == shippingorderdto.SHIPPING_ORDER_ID).ToList();
                            List<ShippingOrderDetailQueryDTO> sdEList = new List<ShippingOrderDetailQueryDTO>();
                            foreach (var item in orderdetail)
                            {
                                // A line is skipped when its owner/sku has a loaded sku row whose
                                // SKU_CLASS_ID, trimmed and upper-cased, is PALLET. Lines with no
                                // matching sku row, or with another class, are kept.
                                var sku = skus.Find(f => f.OWNER_ID == item.OWNER_ID && f.SKU_ID == item.SKU_ID && !string.IsNullOrWhiteSpace(f.SKU_CLASS_ID) && f.SKU_CLASS_ID.Trim().ToUpper() == "PALLET");
                                if (sku == null)
                                {
                                    var sodDetailDto = item.ToConvertValue<ShippingOrderDetailQueryDTO>(true);
                                    // Only pack rows at level "4" for the line's pack count. If
                                    // one has PACK_QTY 40, PALLET_PACK_QTY becomes 40; with none,
                                    // it stays 1.
                                    var packs = pack.Where(s => s.PACK_ID == sodDetailDto.PACK_ID && s.PACK_LEVEL == "4").ToList();
                                    decimal palletqty = 1; // “4” 托盘
                                    if (packs != null && packs.Count > 0)
                                    {
                                        palletqty = packs.FirstOrDefault().PACK_QTY.GetDecValue();
                                    }
                                    sodDetailDto.PALLET_PACK_QTY = palletqty;
                                    sdEList.Add(sodDetailDto);
                                }
                            }
                            shippingorderdto.orderdetail.AddRange(sdEList);
                        }

                        #endregion
                    }

                    //对象补上变成下一个对象
                    if (!res.IsEmpty() && !string.IsNullOrEmpty(nextDoor))
                    {
                        // Reorders so the door after nextDoor comes first; with no nextDoor the
                        // door/stop order from the search stays.
                        res = SortNextShippingOrder(res, nextDoor, currentDoor);
                    }
                }
            }
            return res;
        }
        #endregion

        #region 托拣货校验拣货数量

        /// <summary>
        /// 托拣货校验拣货数量
        /// </summary>
        /// <param name="pickQty">拣货数量</param>
        /// <param name="lpnCaseQty">托盘缺少数量</param>
        /// <param name="lpndetail">拣货对象</param>
        /// <param name="_crud"></param>
        /// <param name="_lpndetailService"></param>
        private void CheckLpnDetailValidQty(decimal pickQty, out decimal lpnCaseQty, LpnDetailListQueryDTO lpndetail, CrudRepositoryBase _crud, IInvLpnDetailService _lpndetailService)
        {
            // Starts at 0 and stays 0 whenever the LPN has at least pickQty free rows.
            lpnCaseQty = default(decimal);
            // Reads every detail row on the same target LPN as the row being picked.
            var lpndetails = _lpndetailService.GetLpnDetailListByToLpnId(new List<string> { lpndetail.TO_LPN_ID });

            // A row counts as free when it carries no shipping order id, whether null or empty.
            var emptyLpnDetails = lpndetails.Where(s => string.IsNullOrEmpty(s.SHIPPING_ORDER_ID) || s.SHIPPING_ORDER_ID == "").ToList();
            if (emptyLpnDetails.IsEmpty())
            {
                // An LPN with no free rows stops the pick with business code PCK00001.
                throw new BusinessException(C.R("WebApi2ndService_000030!"), "PCK00001");
            }

            // For example, 3 free rows with pickQty 5 sets lpnCaseQty to 3; 5 free rows with
            // pickQty 5 leaves it at 0.
            if (!emptyLpnDetails.IsEmpty() && emptyLpnDetails.Count < pickQty)
            {
                lpnCaseQty = emptyLpnDetails.Count;
            }
        }
        #endregion


        #region 获取下一个下架拣货单单头
        /// <summary>
        /// 按月台、门店排序，获取下一个单头
        /// </summary>
        /// <param name="shippingOrders">拣货单数据</param>
        /// <param name="nextDoor">当前月台</param>
        /// <param name="currentDoor">在这个集合里面找指定月台的下一个拣货单</param>
        /// <returns></returns>
        private List<ShippingOrderQueryDTO> SortNextShippingOrder(List<ShippingOrderQueryDTO> shippingOrders, string nextDoor, string currentDoor)
        {
            // Sorting first makes the distinct door list ascending, which the rotation below
            // relies on.
            shippingOrders = shippingOrders.OrderBy(b => b.DOOR).ThenBy(s => s.STOP).ToList();//排序
            var res = new List<ShippingOrderQueryDTO>();

            if (!string.IsNullOrEmpty(nextDoor))
            {
                var doorList = shippingOrders.Select(s => s.DOOR).Distinct().ToList();

                // If nextDoor is not among the doors, FindIndex gives -1 and the doors stay in
                // ascending order without rotation.
                var nextindex = doorList.FindIndex(n => n == nextDoor);
                if (nextindex >= 0)
                {
                    // For doors A, B, C, D and nextDoor B, the index 1 becomes 2, giving C, D, A,
                    // B, so the given door moves to the end.
                    nextindex = nextindex + 1;
                    List<string> doorList2 = new List<string>();
                    doorList2.AddRange(doorList.Skip(nextindex));
                    doorList2.AddRange(doorList.Take(nextindex));
                    doorList = doorList2;
                }
                foreach (var door in doorList)
                {
                    // Headers of one door are regrouped together and kept in stop order.
                    var orderby = shippingOrders.Where(s => s.DOOR == door).OrderBy(o => o.STOP).ToList();
                    res.AddRange(orderby);
                }
            }
            else
            {
                res.AddRange(shippingOrders);
            }

            return res;
        }
        #endregion

        #region 获取下一个下架拣货单明细
        /// <summary>
        /// 按月台、门店排序，获取下一个单头
        /// </summary>
        /// <param name="shippingOrders">拣货单数据</param>
        /// <param name="nextOrderid">拣货单id</param>
        /// <returns></returns>
        private List<ShippingOrderQueryDTO> SortShippingStockupDetailOrder(List<ShippingOrderQueryDTO> shippingOrders, string nextOrderid)
        {
            // Same rotation as SortNextShippingOrder, but keyed on shipping order id instead of
            // door.
            shippingOrders = shippingOrders.OrderBy(b => b.DOOR).ThenBy(s => s.STOP).ToList();//排序
            var res = new List<ShippingOrderQueryDTO>();

            if (!string.IsNullOrEmpty(nextOrderid))
            {
                var doorList = shippingOrders.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

                // For ids S1, S2, S3 and nextOrderid S1, the order becomes S2, S3, S1; an unknown
                // id leaves the door/stop order.
                var nextindex = doorList.FindIndex(n => n == nextOrderid);
                if (nextindex >= 0)
                {
                    nextindex = nextindex + 1;
                    List<string> doorList2 = new List<string>();
                    doorList2.AddRange(doorList.Skip(nextindex));
                    doorList2.AddRange(doorList.Take(nextindex));
                    doorList = doorList2;
                }
                foreach (var id in doorList)
                {
                    // Every header sharing an id is appended together, in the door/stop order
                    // above.
                    var orderby = shippingOrders.Where(s => s.SHIPPING_ORDER_ID == id);
                    res.AddRange(orderby);
                }
            }
            else
            {
                res.AddRange(shippingOrders);
            }

            return res;
        }

        /// <summary>
        /// 按库位、sku排序，获取下一个
        /// </summary>
        /// <param name="stockupDetails">出库单明细数据</param>
        /// <param name="nextLoc">当前库位</param>
        /// <param name="nextSkuId">当前skuId</param>
        /// <returns></returns>
        private List<ShippingStockupDetailQueryDTO> SortShippingStockupDetailLoc(List<ShippingStockupDetailQueryDTO> stockupDetails, string nextLoc, string nextSkuId)
        {
            // Sorting by logical location, then location, then sku sets the key order used for
            // rotation.
            stockupDetails = stockupDetails.OrderBy(n => n.PK_LOGICAL_LOC).ThenBy(n => n.LOC).ThenBy(t => t.SKU_ID).ToList();//排序
            var res = new List<ShippingStockupDetailQueryDTO>();

            if (!string.IsNullOrEmpty(nextLoc))
            {
                var locIdList = new List<string>();
                var nextindex = 0;
                if (!string.IsNullOrEmpty(nextSkuId))
                {
                    // The rotation point is found only when some row's SDSTOCK_DETAIL_KEY equals
                    // location, "|^|" and sku joined; otherwise the index is -1 and the sorted
                    // order is kept.
                    var nextKey = nextLoc + "|^|" + nextSkuId;
                    locIdList = stockupDetails.Select(s => s.SDSTOCK_DETAIL_KEY).Distinct().ToList();

                    nextindex = locIdList.FindIndex(n => n == nextKey);
                }
                else
                {
                    // Without a sku, rotation and grouping work on location alone, so all skus at
                    // one location move together.
                    locIdList = stockupDetails.Select(s => s.LOC).Distinct().ToList();
                    nextindex = locIdList.FindIndex(n => n == nextLoc);
                }

                if (nextindex >= 0)
                {
                    // For locations L1, L2, L3 and nextLoc L2, the result runs L3, L1, L2.
                    nextindex = nextindex + 1;
                    List<string> doorList2 = new List<string>();
                    doorList2.AddRange(locIdList.Skip(nextindex));
                    doorList2.AddRange(locIdList.Take(nextindex));
                    locIdList = doorList2;
                }

                foreach (var locid in locIdList)
                {
                    // Rows are grouped by the same key that built locIdList, so each row is
                    // emitted exactly once.
                    if (!string.IsNullOrEmpty(nextSkuId))
                    {
                        res.AddRange(stockupDetails.Where(s => s.SDSTOCK_DETAIL_KEY == locid));
                    }
                    else
                    {
                        res.AddRange(stockupDetails.Where(s => s.LOC == locid));
                    }
                }
            }
            else
            {
                // With no nextLoc, the sorted rows are returned unrotated.
                res.AddRange(stockupDetails);
            }

            return res;
        }
        #endregion
    }
}
