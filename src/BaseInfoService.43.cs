/*
 * Produces a per-order quantity summary for one SKU, finding orders by wave, external order number
 * or tracking number. Orders come from two sources: the details of a matched wave, limited by the
 * user's shipping-order license, and a paged dynamic search over shipping orders. That search is
 * filtered by the user's owners, a fixed status set and the license. Both sets of order IDs are
 * merged into one sorted list, and the SKU's detail lines are gathered without repeating an
 * (order, line) pair. Each order's position in that list is then paired with its summed quantity
 * in a semicolon-joined string.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using user_owner = SCM.RoleManage.DTO.Model.user_owner;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.IBaseInfoService, SCM.WMS7.Service.IService.IInternalBaseInfoService
    {
        /// <summary>
        /// 访问波次分拨信息接口
        /// </summary>
        /// <param name="waveId">波次号</param>
        /// <param name="externalOrderId">外部订单号</param>
        /// <param name="waybillNo">跟踪号</param>
        /// <param name="skuID">商品id</param>
        /// <param name="wh">仓库信息</param>
        public WebApiResult GetWaveSortingInfo(string waveId, string externalOrderId, string waybillNo, string skuID, WHConfigQueryDTO wh)
        {
            IWmsWorkContext context = UnityTool.GetUnityContainer(ref wh);
            Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO userinfo = UserContext.GetLoginUser();
            // Owners of the logged-in user; they only filter the searched orders, not the orders
            // reached through the wave.
            List<user_owner> userowners = SCM.Contract.RoleManage.IService.Proxy.UserInfoServiceProxy.GetInstance().GetUserOwnerByUserInfoID(userinfo.UserInfoId.ToString());
            var waveRepository = context.Resolve<CrudRepository<wave>>();
            var waveDetailRepository = context.Resolve<CrudRepository<wave_detail>>();
            var orderRepository = context.Resolve<CrudRepository<shipping_order>>();
            var orderDetailRepository = context.Resolve<CrudRepository<shipping_order_detail>>();
            // Turns off automatic change detection on the shared data context; the method only
            // reads.
            context.Resolve<UnitOfWork<scmwmsContext>>().DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // The SKU is checked first, so a missing SKU is reported even when the order
            // identifiers are also missing.
            if (string.IsNullOrEmpty(skuID))
            {
                return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000077") };
            }
            //无订单号+外部订单号+跟踪号，请确认参数
            if (string.IsNullOrEmpty(waveId) && string.IsNullOrEmpty(externalOrderId) && string.IsNullOrEmpty(waybillNo))
            {
                return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000078") };
            }
            // The given value may be a barcode; it resolves to a list of SKU IDs used in both
            // detail queries.
            List<string> skuIDs = CommonMethod.GetSkuIDBySkuBarcode(null, skuID, wh);
            List<string> orderids = new List<string>();
            List<shipping_order_detail> details = new List<shipping_order_detail>();
            if (waveId != null && !String.IsNullOrWhiteSpace(waveId))
            {
                // Matching uses Contains, so a partial wave ID is accepted and only the first
                // matching wave is used; "W1" may hit "W10" as well as "W1".
                var wavemode = waveRepository.GetByQuery(q => q.WAVE_ID.Contains(waveId)).FirstOrDefault();
                if (wavemode != null)
                {
                    //根据波次号查询波次子表
                    var waveDetailList = waveDetailRepository.GetByQuery(q => q.WAVE_ID == wavemode.WAVE_ID);
                    if (waveDetailList != null && waveDetailList.Count > 0)
                    {
                        List<string> LisenceShippingids = UserLisenceMethod.RenUserLisenceKeyID<shipping_order>("PK", wh);
                        // A null license list means no restriction; otherwise wave details of
                        // unlicensed orders are dropped.
                        if (LisenceShippingids != null)
                        {
                            waveDetailList = waveDetailList.Where(w => LisenceShippingids.Contains(w.SHIPPING_ORDER_ID)).ToList();
                        }
                        var shippingOrderids = waveDetailList.Select(s => s.SHIPPING_ORDER_ID).Distinct().OrderBy(o => o).ToList();
                        // Every licensed order in the wave is listed, even one with no line for
                        // this SKU, which affects the numbering below.
                        orderids.AddRange(shippingOrderids);
                        var shippingOrderDetailList = orderDetailRepository.GetByQuery(q => shippingOrderids.Contains(q.SHIPPING_ORDER_ID) && skuIDs.Contains(q.SKU_ID));
                        details.AddRange(shippingOrderDetailList);
                    }
                }
            }
            //构建动态查询
            SearchParameters searchParameters = new SearchParameters();
            // A large page size so one page holds all matching orders.
            searchParameters.PageInfo.PageSize = 99999;
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.IN, Value = (from s in userowners select s.OWNER_ID).ToArray() });

            if (externalOrderId != null && !String.IsNullOrWhiteSpace(externalOrderId))
            {
                // Both identifier conditions use the same OrGroup key, so they form one group in
                // the query.
                searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "EXTERNAL_ORDER_ID", Method = QueryMethod.CONTAINS, Value = externalOrderId, OrGroup = "WAVE_ORDER_QUERY" });
            }
            if (waybillNo != null && !String.IsNullOrWhiteSpace(waybillNo))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "WAYBILL_NO", Method = QueryMethod.CONTAINS, Value = waybillNo, OrGroup = "WAVE_ORDER_QUERY" });
            }
            List<string> shippingOrderStatus = new List<string>() { "15", "20", "25", "30" };
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "ORDER_STATUS_SC", Method = QueryMethod.IN, Value = shippingOrderStatus.ToArray() });
            // The search runs only when an external order number or tracking number is given;
            // otherwise only the wave path applies.
            if ((externalOrderId != null && !String.IsNullOrWhiteSpace(externalOrderId)) || (waybillNo != null && !String.IsNullOrWhiteSpace(waybillNo)))
            {
                // Adds the license conditions to the same search parameters before the query.
                UserLisenceMethod.UserLisenceSearch<shipping_order>("PK", searchParameters, wh);
                List<shipping_order> orderList = orderRepository.GetByPage(searchParameters).ToList();
                if (orderList != null && orderList.Count > 0)
                {
                    var shippingOrderids = orderList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    // Union drops IDs already found through the wave, then the list is sorted
                    // again so positions stay stable.
                    orderids = orderids.Union(shippingOrderids).OrderBy(o => o).ToList();
                    orderDetailRepository.GetByQuery(q => shippingOrderids.Contains(q.SHIPPING_ORDER_ID) && skuIDs.Contains(q.SKU_ID)).ForEach(f =>
                    {
                        // Skips a line already added from the wave path with the same order and
                        // line ID.
                        if (details.FirstOrDefault(l => l.SHIPPING_ORDER_ID == f.SHIPPING_ORDER_ID && l.LINE_ID == f.LINE_ID) == null)
                        {
                            details.Add(f);
                        }
                    });
                }
            }
            // One-based position in the sorted order list; it rises for every order, so orders
            // without SKU lines leave gaps. With orders A, B, C, where only A (qty 2) and C (qty
            // 1.5) have lines, the result is "1-2;3-1.5".
            int index = 1;
            List<string> list = new List<string>();
            foreach (string orderid in orderids)
            {
                var ds = details.Where(w => w.SHIPPING_ORDER_ID == orderid).ToList();
                if (ds.Count > 0)
                {
                    // The format drops trailing zeros and keeps up to six decimals, so 2.500000
                    // prints as 2.5.
                    list.Add(String.Format("{0}-{1}", index, ds.Sum(s => s.ORDER_QTY).Value.ToString("0.######")));
                }
                index++;
            }
            // With no matching lines the call still succeeds, returning "Y" and an empty
            // DATA_JSON.
            return new WebApiResult() { EXEC_RESULT = "Y", DATA_JSON = string.Join(";", list.ToArray()) };
        }
    }
}
