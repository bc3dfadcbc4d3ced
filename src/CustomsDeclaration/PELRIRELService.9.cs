/*
 * Exposes four warehouse operations that read and write through the shared _repo and _unitofWork:
 * a paged picking summary with available stock per SKU, a batch pick-and-ship that gates on
 * PICK_UDF9, a confirmation stamp on receipt or shipping order extension rows, and a refresh of
 * available stock onto shipping order lines. SearchPickInfo builds its stock lookup through
 * InitDicInv. BatchPickedAndShipped hands the details it loads to PickToShipped. OrderConfirm and
 * CalcInvs edit loaded rows and then commit.
 */
using Dapper;
using Quantum.Applications.Foundation.Language;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.NLog;
using Quantum.FrameWorkCore.WebServices;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Infrastructure.Adapter;
using Quantum.Infrastructure.Caching;
using Quantum.Infrastructure.Data.Cloud;
using Quantum.Infrastructure.Serialize;
using Quantum.Infrastructure.Transaction;
using Quantum.WebApp;
using Quantum.WebApp.Implementation;
using SCM.Contract.WMS7;
using SCM.WMS7.Manager;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.LoggingService;
using SCM.WMS7.Service.Common.Manager;
using SCM.WMS7.Service.Common.MyFastin;
using SCM.WMS7.Service.Common.NEW_WMS7;
using SCM.WMS7.Service.Common.SerialNoRule;
using SCM.WMS7.Service.IService;
using Axe.Utility;
using Axe.Utility.Helper;
using Axe.Utility.WebServices;
using SCM.Contract.Configration.IService;
using SCM.Contract.Configration;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage;
using SCM.Contract.TMS7;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Service.Common.Api;
using SCM.WMS7.Service.Common.Bdo;
using SCM.WMS7.Service.Common.DbManager;
using SCM.WMS7.Service.Common.LoggingService.Models;
using SCM.WMS7.Service.Common.Non;
using SCM.WMS7.Service.Common.Resolver;
using SCM.WMS7.Service.Common.Services;
using SCM.WMS7.Service.Common.TMS7;
using SCM.WMS7.Service.Common.TMS7.Models;
using SCM.WMS7.Service.Common.TMS7.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// CYTJF临时odm服务
    /// </summary>
    public partial class PELRIRELService : BaseService, SCM.WMS7.Service.IService.ICYTJFService, SCM.WMS7.Service.Common.ApplicationService.IAppService, SCM.WMS7.Service.IService.ICustomizedAllocateStrategy
    {

        #region 拣货

        /// <summary>
        /// Builds one row per shipping order, location and SKU, with summed allocated, picked and
        /// shipped quantities and the SKU's available stock. The searchParam passed in has its page
        /// info overwritten and may gain a LOC condition.
        /// </summary>
        public List<dynamic> SearchPickInfo(SearchParameters searchParam, string zoneId = null, string locCategory = null)
        {
            var builder = new DefaultLambdaExpression<location>();
            var isQueryLoc = false;
            // A zone or a location category filter is turned into a list of LOC values from the
            // location table. That list becomes an In condition on the pick view.
            if (!string.IsNullOrEmpty(zoneId))
            {
                builder.Append("ZONE_ID", zoneId);
                isQueryLoc = true;
            }

            if (!string.IsNullOrEmpty(locCategory))
            {
                builder.Append("LOC_CATEGORY_SC", locCategory);
                isQueryLoc = true;
            }


            searchParam = searchParam == null ? new SearchParameters() : searchParam;

            if (isQueryLoc)
            {
                var locArr = _repo.GetQueryableByQuery<location>(builder.GetExpression()).Select(n => n.LOC).ToArray();
                searchParam.QueryModel.Items.Add(new ConditionItem(nameof(v_shipping_pick_list.LOC), QueryMethod.In, locArr));
            }
            var pageSize = searchParam.PageInfo.PageSize;
            // The raw page is five times the requested size for each page up to this one, read from
            // the first row, because several rows collapse into one group. For example, page 2 of
            // size 20 reads 200 rows, and the Skip and Take below return groups 21 to 40.
            var skip = (searchParam.PageInfo.CurrentPage - 1) * pageSize;
            searchParam.PageInfo.PageSize = (skip + pageSize) * 5;
            searchParam.PageInfo.CurrentPage = 1;
            var picks = _repo.GetByPage<v_shipping_pick_list>(searchParam).ToList();
            var dicInv = InitDicInv(picks);
            var result = picks.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.LOC, n.SKU_ID }).Select(g =>
            {
                var shippingOrderId = g.Key.SHIPPING_ORDER_ID;
                var loc = g.Key.LOC;
                var skuId = g.Key.SKU_ID;
                var skuName = g.First().SKU_NAME;
                var allocatedQy = g.Sum(p => p.ALLOCATED_QTY);
                var pickedQty = g.Sum(p => p.PICKED_QTY);
                var shippedQty = g.Sum(p => p.SHIPPED_QTY);
                // dicInv is keyed by SKU alone, so a SKU held at two picked locations with 3 and 4
                // available shows 7 on every group for that SKU. A SKU with no stock row shows 0.
                decimal? availableInvQty = !dicInv.ContainsKey(g.Key.SKU_ID) ? 0 : dicInv[g.Key.SKU_ID];
                return new { shippingOrderId, loc, skuId, skuName, allocatedQy, pickedQty, shippedQty, availableInvQty };
            }).Skip(skip).Take(pageSize).ToList();
            return result.Cast<dynamic>().ToList();
        }

        /// <summary>
        /// Returns the summed AVAILABLE_QTY per SKU_ID over inventory rows with positive stock. The
        /// rows are limited to the locations and SKUs seen in the picks. The page size is five
        /// times the pick count, so an empty list asks for a page of size 0.
        /// </summary>
        Dictionary<string, decimal?> InitDicInv(List<v_shipping_pick_list> picks)
        {
            var searchParam = new SearchParameters();
            searchParam.PageInfo.PageSize = picks.Count * 5;

            var idx = 0;
            var orIdArr = String.Empty;
            searchParam.QueryModel.Items.Add(new ConditionItem(nameof(vinventory.AVAILABLE_QTY), QueryMethod.GreaterThan, 0));
            // Each location adds an equal-LOC condition and an In-SKU condition that share the
            // OrGroup key "Id,n". n counts from 1, so each location's pair gets its own key.
            foreach (var itemArr in picks.GroupBy(n => n.LOC))
            {
                idx = ++idx;
                orIdArr = $"Id,{idx}";
                var skuArr = itemArr.Select(n => n.SKU_ID).Distinct().ToArray();
                searchParam.QueryModel.Items.Add(new ConditionItem { Field = nameof(vinventory.LOC), Method = QueryMethod.Equal, Value = itemArr.Key, OrGroup = orIdArr });
                searchParam.QueryModel.Items.Add(new ConditionItem { Field = nameof(vinventory.SKU_ID), Method = QueryMethod.In, Value = skuArr, OrGroup = orIdArr });
            }
            var invs = _repo.GetByPage<vinventory>(searchParam).ToList();
            return invs.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.Sum(p => p.AVAILABLE_QTY));
        }

        /// <summary>
        /// Loads the pick details that match each input's shipping order, SKU and location, and
        /// passes all of them to PickToShipped. Each input's three conditions share the key
        /// "X,idx", with idx taken from the input's position.
        /// </summary>
        public void BatchPickedAndShipped(List<ShippingPickBindingContainerDTO> picks)
        {
            var searchParam = new SearchParameters();
            searchParam.PageInfo.PageSize = picks.Count * 5;

            var orId = string.Empty;
            var idx = 0;
            foreach (var pick in picks)
            {
                orId = $"X,{idx}";
                searchParam.QueryModel.Items.Add(new ConditionItem { Field = nameof(pick.SHIPPING_ORDER_ID), Method = QueryMethod.Equal, Value = pick.SHIPPING_ORDER_ID, OrGroup = orId });
                searchParam.QueryModel.Items.Add(new ConditionItem { Field = nameof(pick.SKU_ID), Method = QueryMethod.Equal, Value = pick.SKU_ID, OrGroup = orId });
                searchParam.QueryModel.Items.Add(new ConditionItem { Field = nameof(pick.LOC), Method = QueryMethod.Equal, Value = pick.LOC, OrGroup = orId });
                idx++;
            }
            var details = _repo.GetByPage<shipping_pick_detail>(searchParam).ToList();

            // If any loaded detail lacks PICK_UDF9 "Y", the method throws before PickToShipped
            // runs. The exception names the first such PICK_ID, so none of the batch is processed.
            var errorDetails = details.FindAll(x => x.PICK_UDF9 != "Y");
            if (errorDetails.Any())
            {
                throw new BusinessException((errorDetails.FirstOrDefault().PICK_ID + "未回传ERP，不允许进行拣货发货操作！").R());
            }

            PickToShipped(details);
        }

        #endregion

        #region 出入订单确认
        /// <summary>
        /// Stamps a confirmation text on the extension rows of every receipt or shipping order
        /// whose external id equals ExternalId. Remark is appended to the existing remark, so "A"
        /// plus "B" becomes "A,B". An OrderType other than "Receipt" or "Shipping" changes nothing,
        /// but Commit still runs.
        /// </summary>
        public void OrderConfirm(string OrderType, string ExternalId, string Remark)
        {
            if (OrderType == "Receipt")
            {
                // Receipts match when their external id equals ExternalId.
                // Shipping orders below also need an exact match.
                var receiptIds = _repo.GetByQuery<receipt>(x => x.EXTERNAL_RECEIPT_ID == ExternalId, true).Select(x => x.RECEIPT_ID).ToList();
                var receiptUdf = _repo.GetByQuery<receipt_udf>(x => receiptIds.Contains(x.RECEIPT_ID), true).ToList();
                // No matching extension rows, either because no order matched or because none has
                // one, ends with a business exception before any commit.
                if (!receiptUdf.Any())
                {
                    throw new BusinessException("订单不存在".R());
                }
                var remark = "入库单已确认";
                foreach (var item in receiptUdf)
                {
                    item.R_UDF20 = remark;
                    item.R_REMARK = string.IsNullOrEmpty(item.R_REMARK) ? Remark : string.Join(",", item.R_REMARK, Remark);
                }
            }
            else if (OrderType == "Shipping")
            {
                var shippingIds = _repo.GetByQuery<shipping_order>(x => x.EXTERNAL_ORDER_ID == ExternalId, true).Select(x => x.SHIPPING_ORDER_ID).ToList();
                var receiptUdf = _repo.GetByQuery<shipping_udf>(x => shippingIds.Contains(x.SHIPPING_ORDER_ID), true).ToList();
                if (!receiptUdf.Any())
                {
                    throw new BusinessException("订单不存在".R());
                }
                var remark = "出库单已确认";
                foreach (var item in receiptUdf)
                {
                    item.SO_UDF15 = remark;
                    item.SO_REMARK = string.IsNullOrEmpty(item.SO_REMARK) ? Remark : string.Join(",", item.SO_REMARK, Remark);
                }
            }
            // The loops only change the loaded rows in memory. This Commit is the only save step
            // shown.
            _unitofWork.Commit(true);
        }

        #endregion


        /// <summary>
        /// Holds the owner and the distinct SKUs that CalcInvs uses to scope its inventory query.
        /// </summary>
        class nup
        {
            public string ownerId;
            public List<string> skuIds;
        }

        /// <summary>
        /// id is a comma-separated list of "orderId|^|lineId" entries, for example
        /// "SO1|^|1,SO1|^|2". The matched lines' SOD_UDF3 is set to the SKU's total available
        /// quantity as text. An entry without a "|^|" part, or with a line id that is not a number,
        /// throws while the conditions are being built.
        /// </summary>
        public void CalcInvs(string id)
        {
            var criteria = new nup();

            var arr = id.Split(",", StringSplitOptions.RemoveEmptyEntries);

            var queryParam = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();

            foreach (var item in arr)
            {
                var orderInfoArr = item.Split("|^|", StringSplitOptions.RemoveEmptyEntries);
                // The two conditions of one entry share the OrGroup key "X," plus the entry text.
                // Repeated entries produce the same key.
                queryParam.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "SHIPPING_ORDER_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = orderInfoArr[0], OrGroup = $"X,{item}" });
                queryParam.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "LINE_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = Convert.ToDecimal(orderInfoArr[1]), OrGroup = $"X,{item}" });
            }
            var shippingOrderDetail = _repo.GetQueryableByQuery<shipping_order_detail>(p => true).Where(queryParam).ToList();

            ModelExtensions.CheckExists(shippingOrderDetail, Tips.NotExists, "");

            criteria.skuIds = shippingOrderDetail.Select(p => p.SKU_ID).Distinct().ToList();
            // The owner comes only from the first matched detail, and the inventory below is
            // filtered by that owner for all lines. Rows with LOT_ATTR01 "6.1" are excluded from
            // the stock total.
            criteria.ownerId = shippingOrderDetail.First().OWNER_ID;
            //取商品库存信息
            var skuInvsBuild = _repo.GetQueryableByQuery<vinventory_std>(p => p.OWNER_ID == criteria.ownerId && criteria.skuIds.Contains(p.SKU_ID) && p.AVAILABLE_QTY > 0 && p.LOT_ATTR01 != "6.1");
            var skuInvs = skuInvsBuild.Select(p => new { p.SKU_ID, p.AVAILABLE_QTY }).ToList().GroupBy(g => g.SKU_ID).ToDictionary(k => k.Key, v => v.Sum(s => s.AVAILABLE_QTY));
            var query = _repo.GetQueryableByQuery<shipping_detail_udf>(p => true);
            // The same condition set is applied to the extension table, which also carries
            // SHIPPING_ORDER_ID and LINE_ID. Each extension row is then paired with its detail by
            // both keys.
            var queryData = query.Where(queryParam).ToList();
            foreach (var udfItem in queryData)
            {
                var detail = shippingOrderDetail.FirstOrDefault(p => p.LINE_ID == udfItem.LINE_ID && p.SHIPPING_ORDER_ID == udfItem.SHIPPING_ORDER_ID);
                // Extension rows with no matching detail keep their old SOD_UDF3. SKUs with no
                // positive stock get "0".
                if (detail != null)
                {
                    if (!skuInvs.ContainsKey(detail.SKU_ID))
                    {
                        udfItem.SOD_UDF3 = "0";
                        continue;
                    }
                    udfItem.SOD_UDF3 = skuInvs[detail.SKU_ID].ToString();
                }
            }
            _unitofWork.Commit(true);
        }


    }
}
