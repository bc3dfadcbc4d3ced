using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Common.CommonException;
using SCM.Common.Constant.WMSEnum;
using SCM.Contract.UserInfo;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    /// <summary>
    /// 云仓拣货与备货服务
    /// </summary>
    public partial class SOLTETORService : BaseService, IYLLYService
    {
        /// <summary>
        /// 根据订单id获取需要拣货的记录集合
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        /// <exception cref="UserFriendlyException"></exception>
        public List<ShippingPickDetailQueryDTOEx> GetGroupShippingPickDetails(SearchParameters searchParameters)
        {
            // Keep a copy of the requested paging; the loop below advances CurrentPage on the same
            // object the search reads, so the caller's page would otherwise be lost.
            var sourcePageInfo = new PageInfo();
            var curPageInfo = searchParameters.PageInfo;
            AutoMapper.Extend(sourcePageInfo, curPageInfo);

            var results = new List<ShippingPickDetailQueryDTOEx>();
            while (true)
            {
                // Reads every source page in turn. With PageSize 20 and 45 rows, pages 1, 2 and 3
                // return 20, 20 and 5 rows; with exactly 40 rows an extra empty page is read
                // before stopping.
                var tmp = GetShippingPickDetails(searchParameters);
                results.AddRange(tmp);
                if (tmp.Count < curPageInfo.PageSize)//不足一页或无记录，结束
                {
                    break;
                }
                else
                {
                    curPageInfo.CurrentPage++;
                }
            }

            #region 过滤产品及储位，并分页
            // Sums quantities per order, location and product; name, owner, pack size and
            // bottoming quantity come from the first row of each group.
            var _result = results
                    .GroupBy(n => new { n.SHIPPING_ORDER_ID, n.LOC, n.SKU_ID })
                    .Select(g => new ShippingPickDetailQueryDTOEx
                    {
                        SHIPPING_ORDER_ID = g.Key.SHIPPING_ORDER_ID,
                        LOC = g.Key.LOC,
                        SKU_ID = g.Key.SKU_ID,
                        SKU_NAME = g.First().SKU_NAME,
                        OWNER_ID = g.First().OWNER_ID,
                        PACK_QTY = g.First().PACK_QTY,
                        ORDER_QTY = g.Sum(n => n.ORDER_QTY),
                        SHIPPED_QTY = g.Sum(s => s.SHIPPED_QTY),
                        STOCKUP_QTY = g.Sum(n => n.STOCKUP_QTY),
                        PICKED_QTY = g.Sum(s => s.PICKED_QTY),
                        REVIEWED_QTY = g.Sum(s => s.REVIEWED_QTY),
                        ZERO_QTY = (decimal?)g.Sum(s => s.ZERO_QTY),
                        PALLET_QTY = g.Sum(s => s.PALLET_QTY),
                        PICK_BOTTOMING_QTY = g.First().PICK_BOTTOMING_QTY
                    }).OrderBy(n => n.LOC).ToList();
            sourcePageInfo.TotalCount = _result.Count;
            // Hand back the original paging with TotalCount set to the number of grouped rows, not
            // source rows.
            searchParameters.PageInfo = sourcePageInfo;

            // Paging applies to grouped rows: page 2 with PageSize 10 skips the first 10 groups.
            var locResult = _result.Skip((sourcePageInfo.CurrentPage - 1) * sourcePageInfo.PageSize).Take(sourcePageInfo.PageSize).ToList();
            return locResult;
            #endregion
        }

        /// <summary>
        /// 根据订单id获取需要备货的记录集合
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        /// <exception cref="UserFriendlyException"></exception>
        public List<ShippingStockupDetailQueryDTOEx> GetShippingStockupDetails(SearchParameters searchParameters)
        {
            var resultsByQuery = SearchShippingStockupDetails(searchParameters);
            return FullExField(resultsByQuery);
        }

        /// <summary>
        /// 根据订单id获取需要备货的记录集合（分组）
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        /// <exception cref="UserFriendlyException"></exception>
        public List<ShippingStockupDetailQueryDTOEx> GetGroupShippingStockupDetails(SearchParameters searchParameters)
        {
            // Keep a copy of the requested paging; the loop below advances CurrentPage on the same
            // object the search reads.
            var sourcePageInfo = new PageInfo();
            var curPageInfo = searchParameters.PageInfo;
            AutoMapper.Extend(sourcePageInfo, curPageInfo);

            var results = new List<ShippingStockupDetailQueryDTOEx>();
            while (true)
            {
                var tmp = GetShippingStockupDetails(searchParameters);
                results.AddRange(tmp);
                if (tmp.Count < curPageInfo.PageSize)//不足一页或无记录，结束
                {
                    break;
                }
                else
                {
                    curPageInfo.CurrentPage++;
                }
            }

            // Move to the location after _loc in sorted order, keeping only that location's rows.
            if (_isNextLoc)
            {
                var locList = results.Select(n => n.LOC).Distinct().OrderBy(n => n).ToList();
                // If _loc is absent, IndexOf gives -1 and the increment below selects the first
                // location.
                var indexLoc = locList.IndexOf(_loc);
                // After the last location, wrap around to the first.
                if (locList.Count - 1 == indexLoc)
                {
                    indexLoc = 0;
                }
                else
                {
                    ++indexLoc;
                }

                // With no results the lambda never runs, so an empty location list is never
                // indexed.
                results = results.Where(n => n.LOC == locList[indexLoc]).ToList();
            }

            #region 过滤产品及储位，并分页
            var _result = results
                    .GroupBy(n => new { n.SHIPPING_ORDER_ID, n.LOC, n.SKU_ID })
                    .Select(g => new ShippingStockupDetailQueryDTOEx
                    {
                        SHIPPING_ORDER_ID = g.Key.SHIPPING_ORDER_ID,
                        LOC = g.Key.LOC,
                        SKU_ID = g.Key.SKU_ID,
                        SKU_NAME = g.First().SKU_NAME,
                        OWNER_ID = g.First().OWNER_ID,
                        PACK_QTY = g.First().PACK_QTY,
                        STOCKUP_QTY = g.Sum(n => n.STOCKUP_QTY),
                        PICKED_QTY = g.Sum(n => n.PICKED_QTY),
                        ZERO_QTY = g.Sum(s => s.ZERO_QTY),
                        PALLET_QTY = g.Sum(s => s.PALLET_QTY),
                        AVAILABLE_QTY = g.Sum(s => s.AVAILABLE_QTY),
                        PICK_BOTTOMING_QTY = g.First().PICK_BOTTOMING_QTY
                    }).OrderBy(n => n.LOC).ToList();
            // TotalCount counts grouped rows, after any next-location filter.
            sourcePageInfo.TotalCount = _result.Count;
            searchParameters.PageInfo = sourcePageInfo;

            var locResult = _result.Skip((sourcePageInfo.CurrentPage - 1) * sourcePageInfo.PageSize).Take(sourcePageInfo.PageSize).ToList();
            return locResult;
            #endregion
        }

#if CANNOT_COMPILE // never called; its inputs (_orderId/_lpnId/_loc/_pickInfo/_canPickStatus, set by the IYLLYService.SetParam forms nobody wrote) and the checks it runs (CheckOrderExist/CheckOrderStaus/CheckOrderDetailExist/CheckCanPickOrderDetail...) are written nowhere in the tree
        /// <summary>
        /// 根据产品获取储位上批次属性库存
        /// </summary>
        /// <returns></returns>
        public List<VInventoryQueryDTOEx> GetInventoiesByLotAttribute()
        {
            // Load all inventory for the product, then narrow it in memory by LPN, location and
            // batch attributes.
            _vinventoies = _repo.GetByQuery<vinventory>(n => n.SKU_ID == _skuId, true, false);

            // The order and its detail are checked before any narrowing.
            CheckOrderExist();

            CheckOrderDetailExist();

            // LPN and location filters apply to both the pickable detail and the inventory so they
            // stay matched.
            _canPickOrderDetail = CanPickOrderDetail;

            if (!string.IsNullOrEmpty(_lpnId))
            {
                _canPickOrderDetail = _canPickOrderDetail.Where(n => n.LPN_ID == _lpnId).ToList();
                _vinventoies = _vinventoies.Where(n => n.LPN_ID == _lpnId).ToList();
            }
            if (!string.IsNullOrEmpty(_loc))
            {
                _canPickOrderDetail = _canPickOrderDetail.Where(n => n.LOC == _loc).ToList();
                _vinventoies = _vinventoies.Where(n => n.LOC == _loc).ToList();
            }

            // Checked after the LPN and location filters, so it sees only the narrowed detail.
            CheckCanPickOrderDetail();

            BuildQueryItemByDetail();

            // Applies the batch-attribute conditions built from the order detail in the previous
            // step.
            _vinventoies = _vinventoies.AsQueryable().Where(_queryModel).ToList();

            // Oldest receipt date first.
            return FullExField(_vinventoies).OrderBy(n => n.RECEIPT_DATE).ToList();
        }
#endif

        /// <summary>
        /// The scanned case (the pallet label) that the case forms work on; the grouped lines carry it as LPN_ID.
        /// </summary>
        public void SetParam(string caseId)
        {
            _lpnId = caseId;
        }

        /// <summary>
        /// 检查备货信息，并获取备货明细
        /// </summary>
        /// <returns></returns>
        public List<ShippingStockupDetailQueryDTOEx> CheckAndGetStockupDetailByCaseId()
        {
            // Stock-up detail must be built before it can be checked.
            BuildStockupDetails();

            CheckstockupInfo();

            return StockupDetailGroup(FullExField(_stockupDetails));
        }

        /// <summary>
        /// 备货明细 of the scanned case: its stock-up lines still open (new or partly stocked up).
        /// </summary>
        private void BuildStockupDetails()
        {
            var openStatus = new[] { SCM.WMS7.DTO.Enum.OrderStockupStatus.New, SCM.WMS7.DTO.Enum.OrderStockupStatus.PartStockup };
            _stockupDetails = _repo.GetByQuery<shipping_stockup_detail>(n => n.LPN_ID == _lpnId && openStatus.Contains(n.STOCKUP_STATUS_SC), true, false);
        }

        /// <summary>
        /// The case must have open stock-up lines; their owner is the owner the lines are filled for (FullExField).
        /// </summary>
        private void CheckstockupInfo()
        {
            if (string.IsNullOrEmpty(_lpnId) || _stockupDetails == null || _stockupDetails.Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]没有备货信息"), Quantum.FrameWorkCore.WebUI.C.R("LPN_ID"), _lpnId));
            }
            _ownerId = _stockupDetails.First().OWNER_ID;
        }

#if CANNOT_COMPILE // never called; BuildVinventoies, CheckInventoryInfo and InventoryGroup, and the case id its SetParam(caseId) would set, are written nowhere in the tree
        /// <summary>
        /// 检查库存信息，并获取拣货明细
        /// </summary>
        /// <returns></returns>
        public List<VInventoryQueryDTOEx> CheckAndGetPickInventoiesByCaseId()
        {
            // Inventory must be built before it can be checked.
            BuildVinventoies();

            CheckInventoryInfo();

            return InventoryGroup(FullExField(_vinventoies));
        }
#endif
    }
}
