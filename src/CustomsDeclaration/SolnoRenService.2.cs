/*
 * Validation helpers for picking, lot dates and putaway sit alongside a paged shipping packing
 * list query and a per-order count of fully stocked SKUs. GetShippingPackingList builds one page
 * of ShippingOrderQueryDTO rows from a formatted SQL view query. SetAllPackingSkuCount can then
 * fill COMPLETED_SKU_COUNT on such rows using GetAllPackingSkuCount. CheckPutawayCompleted relies
 * on GetPutawayTask to look up task lines assigned to the logged-in user.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection.TypeMapper;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query.CustomsDeclaration;
using SCM.WMS7.Model;
using System.Text.RegularExpressions;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.DTO.Customs;
using Quantum.FrameWorkCore.Infrastructure.Authenticate;
using System.Xml.Serialization;
using Quantum.FrameWorkCore.CommonCache;
using System.Data;
using SCM.WMS7.DTO.Query.Solnoren;
using Quantum.FrameWorkCore.WebApp;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using AutoMapper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 搬运组装业务服务
    /// </summary>
    public partial class SolnoRenService : BaseService
    {
        private static void CheckPickedQtyValid(decimal pickedQty)
        {
            // Zero and negative quantities both throw, so only strictly positive picks pass.
            if (pickedQty <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]必须大于0"),C.R("PICKED_QTY"), pickedQty));
            }
        }

        /// <summary>
        /// 校验批次
        /// </summary>
        /// <param name="skuLot"></param>
        private void CheckSkuLot(LotAttributeDTO skuLot)
        {
            // A missing lot has nothing to check and is accepted.
            if (skuLot == null)
            {
                return;
            }

            if (skuLot.PRODUCE_DATE != null)
            {
                // Only the date parts are compared, so a produce date of today at any hour passes
                // and tomorrow fails.
                if (skuLot.PRODUCE_DATE.Value.Date > DateTime.Now.Date)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]必须小于等于当前日期"), C.R("PRODUCE_DATE"), skuLot.PRODUCE_DATE.Value.ToDate("-")));
                }
            }
        }

        private void CheckPutawayCompleted(List<putaway_detail> putawayDetails)
        {
            // An empty detail list counts as not put away and throws before any task lookup.
            if (putawayDetails.Count == 0)
            {
                throw new BusinessException(  
                    C.R( string.Format(
                    C.R("CustomsDeclaration_000266"), C.R("RECEIPT_ID"), receiptId, C.R("SKU_ID"), skuId)));
            }

            //任一商品的上架信息收货数量大于上架数量
            var isReceivedQtyBigger = putawayDetails.Any(n => n.RECEIVED_QTY > n.PUTAWAY_QTY);
            // Lines whose putaway quantity has reached the received quantity need no task, so the
            // lookup runs only when at least one line is short.
            if (isReceivedQtyBigger)
            {
                var putawayTask = GetPutawayTask(putawayDetails);
                // Any() runs the deferred query from GetPutawayTask against the database.
                if (!putawayTask.Any())
                {
                    throw new BusinessException(
                        C.R(string.Format(
                    C.R("CustomsDeclaration_000267"), C.R("RECEIPT_ID"), receiptId, C.R("SKU_ID"), skuId)));
                }
            }
        }

        private IQueryable<putaway_task_detail> GetPutawayTask(List<putaway_detail> putawayDetails)
        {
            // Returning null here never reaches CheckPutawayCompleted, which has already rejected
            // an empty list.
            if (putawayDetails == null || putawayDetails.Count == 0)
            {
                return null;
            }

            var lineIds = putawayDetails.Select(n => n.LINE_ID).ToArray();
            // The receipt is taken from the first detail, so every line id is matched under that
            // one receipt.
            var receiptId = putawayDetails.First().RECEIPT_ID;
            // The query stays deferred and untracked, and only tasks assigned to the current user
            // are matched.
            return repo.GetQueryableByQuery<putaway_task_detail>(
              n => n.RECEIPT_ID == receiptId && lineIds.Contains(n.PT_LINE_ID) && n.ASSIGN_BY == LoginUser.UserID).AsNoTracking();
        }

        /// <summary>
        /// 校验上架库存的商品批次必须相同
        /// </summary>
        /// <param name="putawayDetails"></param>
        private void CheckPutawaySameLot(List<putaway_detail> putawayDetails)
        {
        }

        /// <summary>
        /// 计算并设置所有装箱单商品清单的总配货数
        /// </summary>
        /// <param name="data"></param>
        public void SetAllPackingSkuCount(List<ShippingOrderQueryDTO> data)
        {
            if (data == null || data.Count == 0)
            {
                return;
            }
            var shippingOrderIds = data.Select(n => n.SHIPPING_ORDER_ID).ToList();

            var allShippingPackingDict = GetAllPackingSkuCount(shippingOrderIds);
            // With no counts found, every row keeps its existing COMPLETED_SKU_COUNT.
            if (allShippingPackingDict.Count == 0)
            {
                return;
            }

            foreach (var shippingOrder in data)
            {
                // Orders missing from the dictionary are left unchanged rather than set to zero.
                if (allShippingPackingDict.ContainsKey(shippingOrder.SHIPPING_ORDER_ID))
                {
                    shippingOrder.COMPLETED_SKU_COUNT = allShippingPackingDict[shippingOrder.SHIPPING_ORDER_ID];
                }
            }
        }
        public List<ShippingOrderQueryDTO> GetShippingPackingList(SearchParameters search)
        {
            var whereStr = search.GetSqlWhere();
            if (!string.IsNullOrEmpty(whereStr))
            {
                // The prefix lets the condition be appended to the view query's own WHERE clause.
                whereStr = string.Format(" AND {0}", whereStr);
            }

            var orderBy = "SHIPPING_ORDER_ID ASC";
            // The sort text is used only if it matches the pattern of comma-separated column
            // names, each optionally qualified by one dot and followed by ASC or DESC; otherwise
            // the order falls back to SHIPPING_ORDER_ID ascending.
            if (!string.IsNullOrEmpty(search.PageInfo.SortField)
                && Regex.IsMatch(search.PageInfo.SortField, @"^\s*\w+(\.\w+)?(\s+(ASC|DESC))?(\s*,\s*\w+(\.\w+)?(\s+(ASC|DESC))?)*\s*$", RegexOptions.IgnoreCase))
            {
                orderBy = search.PageInfo.SortField;
            }
            // The format arguments are the extra condition, the sort, the row offset and the page
            // size; page 3 with size 20 gives an offset of 40.
            List<v_shipping_list> _Data = repo.SqlQuery<v_shipping_list>(string.Format(VALVATRASql.VALVATRA_SHIPPING_PACKING_LIST, whereStr, orderBy, (search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize, search.PageInfo.PageSize));
            var data = WmsAutoMapper.Mapper.Map<List<ShippingOrderQueryDTO>>(_Data);

            return data;
        }

        /// <summary>
        /// 获取当前出货单的所有装箱单商品清单的总配货数
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <returns></returns>
        private Dictionary<string, decimal> GetAllPackingSkuCount(List<string> shippingOrderIds)
        {
            var completedStockupStatus = new[] { OrderStockupStatus.Stockup };
            var ret = new Dictionary<string, decimal>();
            #region 出货单实际配货数不会超过配货区数量

            // Quantities are summed in the database per order, SKU and status, then grouped per
            // order in memory, and each order keeps only its rows in Stockup status. An order with
            // no such rows maps to an empty list.
            var stockupDetails = repo.GetQueryableByQuery<shipping_stockup_detail>(
               n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).Select(n => new
               {
                   n.SHIPPING_ORDER_ID,
                   n.SKU_ID,
                   n.STOCKUP_QTY,
                   n.STOCKUP_STATUS_SC,
               }).GroupBy(n => new
               {
                   n.SHIPPING_ORDER_ID,
                   n.SKU_ID,
                   n.STOCKUP_STATUS_SC,
               })
               .Select(n => new
               {
                   SHIPPING_ORDER_ID = n.Key.SHIPPING_ORDER_ID,
                   SKU_ID = n.Key.SKU_ID,
                   STOCKUP_STATUS_SC = n.Key.STOCKUP_STATUS_SC,
                   STOCKUP_QTY = n.Sum(m => m.STOCKUP_QTY)
               }).ToList()
               .GroupBy(n => n.SHIPPING_ORDER_ID)
               .ToDictionary(n => n.Key, n => n.ToList().Where(m => completedStockupStatus.Contains(m.STOCKUP_STATUS_SC)).ToList());

            // Container quantities are summed per order and SKU the same way, with no status
            // filter.
            var containerDetails = repo.GetQueryableByQuery<shipping_container_detail>(
               n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).Select(n => new
               {
                   n.SHIPPING_ORDER_ID,
                   n.SKU_ID,
                   n.SCONTAINER_QTY,
               }).GroupBy(n => new
               {
                   n.SHIPPING_ORDER_ID,
                   n.SKU_ID,
               })
               .Select(n => new
               {
                   SHIPPING_ORDER_ID = n.Key.SHIPPING_ORDER_ID,
                   SKU_ID = n.Key.SKU_ID,
                   SCONTAINER_QTY = n.Sum(m => m.SCONTAINER_QTY)
               }).ToList()
               .GroupBy(n => n.SHIPPING_ORDER_ID);

            foreach (var sku in containerDetails)
            {
                if (!stockupDetails.ContainsKey(sku.Key))
                {
                    continue;
                }

                // Orders with container rows but nothing in Stockup status are skipped.
                if (!stockupDetails[sku.Key].Any())
                {
                    continue;
                }

                var stockupItems = stockupDetails[sku.Key];
                var pickedSkuCount = 0;
                foreach (var item in sku)
                {
                    // After the status filter, each SKU has at most one stockup entry, so the
                    // first match holds its whole summed quantity.
                    var stockupItem = stockupItems.FirstOrDefault(n => n.SKU_ID == item.SKU_ID);
                    if (stockupItem == null)
                    {
                        continue;
                    }
                    // A SKU counts only when container and stockup totals are exactly equal. For
                    // example, stockup A=5+5 and B=3 with container A=10 and B=2 gives a count of
                    // 1.
                    if (stockupItem.STOCKUP_QTY == item.SCONTAINER_QTY)
                    {
                        pickedSkuCount += 1;
                    }
                }
                // Orders where no SKU matches are left out of the result instead of being stored
                // as zero.
                if (pickedSkuCount > 0)
                {
                    ret.Add(sku.Key, pickedSkuCount);
                }
            }
            #endregion
            return ret;
        }
    }
}
