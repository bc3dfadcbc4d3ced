using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.BaseForCommon;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.LogExceptionAndMonitor;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.Cloud.ICloudCmsService.ReceiptManage;
using SCM.Contract.Common.OutInterface.OpenApiRequest.CCMCMQuery;
using SCM.Contract.Common.OutInterface.OpenApiRequest.CCMCMUpdate;
using SCM.Contract.Configration.IService.ICustomUDF;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log.Models;
using SCM.Contract.TMS7.IService.IResource;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Basilcomponent;
using SCM.WMS7.DTO.Service;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Filter;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Serialization;
using SCM.Contract.Message.OutInterface.OpenApiRequest.CloudBorder;
using SCM.Contract.Message.OutInterface.OpenApiResponse.CloudBorder;
using SCM.Contract.Message.OutInterface.OpenApiRequest.LogOut;
using SCM.Contract.TMS7.IService.IResource.ITemperateService;
using SCM.Contract.TMS7.IService.IResource.IRouteService;
using SCM.Contract.Cloud.ICloudCmsService.Container;
using SCM.Contract.Message.OutInterface.OpenApiResponse.ADMEntRFC;
using SCM.Contract.Common.OutInterface.OpenApiResponse.CCMCMQuery;
using SCM.Contract.Message.OutInterface.OpenApiRequest.HQSH;

using SCM.Contract.Common.ExceptionMessage;
using SCM.Contract.WMS7.IService.IHandheldTerminal;
using SCM.WMS7.DTO.Basilcomponent.APPDistrib;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.UDF;
using SCM.WMS7.Model.Models.Set;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound.AutoAllocated;
using SCM.Contract.Message.OutInterface.OpenApiRequest.SMS;
using SCM.Contract.Message.OutInterface.OpenApiRequest.AndonMachine;
using SCM.Contract.Log.Models.LogAndon;
using SCM.Contract.Configration.IService.ISYSBasicinfo;
using Quantum.FrameWorkCore.EFEx.Common;
using SCM.WMS7.Service.Common.Extensions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {

        /// <summary>
        /// 特定项目
        /// 更新入库明细自定义字段
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="skuId"></param>
        /// <param name="udfSetting"></param>
        public void UpdateReceiptDetailUdf(List<string> receiptIds, string skuId, UDFSettingDTO udfSetting)
        {
            var recDetail = _repo.GetQueryableByQuery<v_receipt_detail>(n => receiptIds.Contains(n.RECEIPT_ID) && n.SKU_ID == skuId).ToList();
            decimal[] lineIds = recDetail.Select(n => n.LINE_ID.Value).Distinct().ToArray();
            // This loads every UDF row whose LINE_ID appears in any of the receipts, which can
            // include rows for other SKUs; the per-receipt filter below narrows it down again.
            var recDetailUdf = _repo.GetQueryableByQuery<receipt_detail_udf>(n => receiptIds.Contains(n.RECEIPT_ID) && lineIds.Contains(n.LINE_ID)).ToList();
            // Lines are regrouped per receipt because lineIds was loaded across all receipts;
            // without this, a UDF row could match a LINE_ID that belongs to the SKU in a different
            // receipt.
            foreach (var group in recDetail.GroupBy(n => n.RECEIPT_ID))
            {
                lineIds = group.Select(n => n.LINE_ID.Value).Distinct().ToArray();
                var tobeUpdate = recDetailUdf.Where(n => n.RECEIPT_ID == group.Key && lineIds.Contains(n.LINE_ID)).ToList();
                // Extend writes the UDF settings using the "RD_" prefix onto tracked entities;
                // nothing is saved until the single Commit below.
                tobeUpdate.ForEach(n => n.Extend(udfSetting, "RD_"));
            }
            // A single commit for all receipts, so the updates are saved together as one unit of
            // work.
            _unitofWork.Commit();
        }

#if CANNOT_COMPILE // never called; GetMultiSkuOrders/GetSingleSkuOrders/GetAllSingleSkuOrders are written nowhere in the tree
        /// <summary>
        /// 校验波次id的订单完成情况
        /// </summary>
        /// <param name="waveId">波次ID</param>
        /// <param name="ismultisku"></param>
        public void ValidateWave(string waveId, string ismultisku)
        {
            // Any value other than "Y", including null or blank, takes the single-item path.
            if (!string.IsNullOrWhiteSpace(ismultisku) && ismultisku == "Y")
            {
                var shipping_order = GetMultiSkuOrders(BuildQueryModel(new ConditionItem { Field = "WAVE_ID", Value = waveId, Method = QueryMethod.EqualsTo }));
                // CheckMsg is given the failure condition, and a wave with no orders to review
                // stops the call with this message.
                CommonMethod.CheckMsg(shipping_order == null || !shipping_order.Any(), $"波次单{waveId}内未查询到需要复核的订单，请检查！");
            }
            else
            {
                // The single-item check uses GetSingleSkuOrders, while the listing methods below
                // use the GetAll variants, so the set of orders checked can differ from the set
                // listed.
                var shipping_order = GetSingleSkuOrders(BuildQueryModel(new ConditionItem { Field = "WAVE_ID", Value = waveId, Method = QueryMethod.EqualsTo }));
                CommonMethod.CheckMsg(shipping_order == null || !shipping_order.Any(), $"波次单{waveId}内未查询到需要复核的单品单件订单，请检查！");
            }
        }
#endif

        /// <summary>
        /// 构建查询model
        /// 请先添加
        /// using Quantum.FrameWorkCore.EFEx.DynamicSearch;
        /// using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
        /// </summary>
        /// <returns></returns>
        public QueryModel BuildQueryModel(params ConditionItem[] conditionItems)
        {
            // The condition items are used as a list in the query model; an empty params call
            // gives a model with no conditions.
            QueryModel queryModel = new QueryModel() { Items = conditionItems.ToList() };
            return queryModel;
        }

        /// <summary>
        /// 获取所有多品订单
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        public List<shipping_order> GetAllMultiSkuOrders(QueryModel queryModel)
        {
            // Starts from every shipping order of more than one SKU; with a null queryModel nothing
            // else is filtered and all of them are loaded.
            IQueryable<shipping_order> query = _repo.GetQueryableByQuery<shipping_order>(p => p.SKU_COUNT > 1);
            if (queryModel != null)
            {
                //解析传入的动态查询条件
                query = query.Where(queryModel);
            }
            return query.ToList();
        }

#if CANNOT_COMPILE // never called; GetMultiSkuOrders/GetSingleSkuOrders/GetAllSingleSkuOrders are written nowhere in the tree
        /// <summary>
        /// 按条码扫描获取波次内订单
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="barcode"></param>
        /// <param name="ismultisku"></param>
        /// <returns></returns>
        public List<shipping_order> GetSingleSkuOrderByWave(string waveId, string barcode, string ismultisku)
        {
            var iwave = _repo.Get<wave>(p => p.WAVE_ID == waveId);
            if (iwave == null)
            {
                return new List<shipping_order>();
            }
            // A barcode can resolve to several SKU IDs for the wave owner, and orders containing
            // any of them are matched.
            var skuIds = CommonMethod.GetSkuIDBySkuBarcode(iwave.OWNER_ID, barcode, _unity);
            var shippingOrderDetailList = _repo.GetByQuery<v_shipping_detail_list>(p => p.WAVE_ID == waveId && skuIds.Contains(p.SKU_ID));

            // An unknown wave or a barcode with no lines in the wave both return an empty list
            // instead of null.
            if (shippingOrderDetailList == null || !shippingOrderDetailList.Any())
            {
                return new List<shipping_order>();
            }
            List<string> orderIds = shippingOrderDetailList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            List<shipping_order> shippingOrders = null;
            if (ismultisku == "Y")
            {
                // Order IDs are handed over as an array with InList, which keeps the lookup to the
                // orders found in this wave.
                shippingOrders = GetMultiSkuOrders(BuildQueryModel(new ConditionItem { Field = "SHIPPING_ORDER_ID", Value = orderIds.ToArray(), Method = QueryMethod.InList }));
            }
            else
            {
                shippingOrders = GetSingleSkuOrders(BuildQueryModel(new ConditionItem { Field = "SHIPPING_ORDER_ID", Value = orderIds.ToArray(), Method = QueryMethod.InList }));
            }
            return shippingOrders;
        }
#endif

#if CANNOT_COMPILE // never called; GetMultiSkuOrders/GetSingleSkuOrders/GetAllSingleSkuOrders are written nowhere in the tree
        /// <summary>
        /// 获取波次单明细
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public List<shipping_order_detail> GetSingleSkuOrderDetailsByWave(string waveId, string ismultisku)
        {
            List<shipping_order> shippingOrders = null;
            if (ismultisku == "Y")
            {
                shippingOrders = GetAllMultiSkuOrders(BuildQueryModel(new ConditionItem[] { new ConditionItem() { Field = "WAVE_ID", Value = waveId, Method = QueryMethod.EqualsTo } }));
            }
            else
            {
                shippingOrders = GetAllSingleSkuOrders(BuildQueryModel(new ConditionItem[] { new ConditionItem() { Field = "WAVE_ID", Value = waveId, Method = QueryMethod.EqualsTo } }));
            }
            // An empty list is returned when no order qualifies, so callers never receive null
            // from this method.
            if (shippingOrders == null || !shippingOrders.Any())
            {
                return new List<shipping_order_detail>();
            }
            List<string> orderIds = shippingOrders.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            return _repo.GetByQuery<shipping_order_detail>(p => orderIds.Contains(p.SHIPPING_ORDER_ID));
        }
#endif

#if CANNOT_COMPILE // never called; GetMultiSkuOrders/GetSingleSkuOrders/GetAllSingleSkuOrders are written nowhere in the tree
        /// <summary>
        /// 获取波次单包装明细
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public List<shipping_packing_detail> GetWavePackingDetail(string waveId, string ismultisku)
        {
            List<shipping_order> shippingOrders = null;

            if (ismultisku == "Y")
            {
                shippingOrders = GetAllMultiSkuOrders(BuildQueryModel(new ConditionItem[] { new ConditionItem() { Field = "WAVE_ID", Value = waveId, Method = QueryMethod.EqualsTo } }));
            }
            else
            {
                shippingOrders = GetAllSingleSkuOrders(BuildQueryModel(new ConditionItem[] { new ConditionItem() { Field = "WAVE_ID", Value = waveId, Method = QueryMethod.EqualsTo } }));
            }
            if (shippingOrders == null || !shippingOrders.Any())
            {
                return new List<shipping_packing_detail>();
            }
            List<string> orderIds = shippingOrders.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            // Only cartons with CARTON_STATUS below 30 are returned, which are the open cartons;
            // the two true arguments go to the repository and their meaning is not shown here.
            return _repo.GetByQuery<shipping_packing_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && q.CARTON_STATUS < 30, true, true);
        }
#endif

#if CANNOT_COMPILE // never called; GetMultiSkuOrders/GetSingleSkuOrders/GetAllSingleSkuOrders are written nowhere in the tree
        /// <summary>
        /// 获取波单次下复核信息
        /// </summary>
        /// <param name="waveId">波次单号</param>
        /// <returns></returns>
        public List<shipping_packing_detail_list> GetWaveReviewDetail(string waveId, string ismultisku)
        {
            // 获取订单明细
            List<shipping_order> shippingOrders = null;

            if (ismultisku == "Y")
            {
                shippingOrders = GetAllMultiSkuOrders(BuildQueryModel(new ConditionItem[] { new ConditionItem() { Field = "WAVE_ID", Value = waveId, Method = QueryMethod.EqualsTo } }));
            }
            else
            {
                shippingOrders = GetAllSingleSkuOrders(BuildQueryModel(new ConditionItem[] { new ConditionItem() { Field = "WAVE_ID", Value = waveId, Method = QueryMethod.EqualsTo } }));
            }
            if (shippingOrders == null || !shippingOrders.Any())
            {
                return new List<shipping_packing_detail_list>();
            }
            List<string> orderIds = shippingOrders.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            // 获取包装箱
            List<shipping_packing> shippingOrderDetails = _repo.GetByQuery<shipping_packing>(q => orderIds.Contains(q.SHIPPING_ORDER_ID));
            // 查询包装箱明细
            List<shipping_packing_detail> shippingOrderPackingDetails = _repo.GetByQuery<shipping_packing_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID));

            // 获取供复核用的相关信息
            List<string> packingIds = shippingOrderDetails.Select(p => p.SHIPPING_PACKING_ID).Distinct().ToList();
            // Only review records created by the logged-in user are returned, so two users
            // reviewing the same wave each see just their own records.
            List<shipping_packing_detail_list> shippingOrderPackingDetailReviews = _repo.GetByQuery<shipping_packing_detail_list>(q => packingIds.Contains(q.SHIPPING_PACKING_ID) && q.CREATED_BY == UserContext.GetLoginUser().UserID);
            foreach (var detail in shippingOrderPackingDetailReviews)
            {
                // A review record is matched to its packing detail by packing ID and carton number
                // together; when none matches, the three fields below are set to null.
                var mdetail = shippingOrderPackingDetails.Find(w => w.SHIPPING_PACKING_ID == detail.SHIPPING_PACKING_ID && w.CARTON_NO == detail.CARTON_NO);
                // 更新包装箱状态和类型
                detail.SPDL_UDF2 = mdetail?.CARTON_STATUS.ToString();
                detail.SPDL_UDF3 = mdetail?.CARTON_TYPE;
                detail.SHIPPING_ORDER_ID = mdetail?.SHIPPING_ORDER_ID;
            }
            // Sorted by carton number descending, so the highest carton number comes first;
            // CARTON_NO ordering follows its own type, which is string order if it is text.
            shippingOrderPackingDetailReviews = shippingOrderPackingDetailReviews.OrderByDescending(q => q.CARTON_NO).ToList();

            return shippingOrderPackingDetailReviews;
        }
#endif

#if CANNOT_COMPILE // never called; GetMultiSkuOrders/GetSingleSkuOrders/GetAllSingleSkuOrders are written nowhere in the tree
        /// <summary>
        /// 获取波单次下订单信息
        /// </summary>
        /// <param name="waveId">波次单号</param>
        /// <returns></returns>
        public List<v_shipping_detail_list> GetWaveOrderDetail(string waveId, string ismultisku)
        {
            // 获取订单明细
            List<shipping_order> shippingOrders = null;

            if (ismultisku == "Y")
            {
                shippingOrders = GetAllMultiSkuOrders(BuildQueryModel(new ConditionItem[] { new ConditionItem() { Field = "WAVE_ID", Value = waveId, Method = QueryMethod.EqualsTo } }));
            }
            else
            {
                shippingOrders = GetAllSingleSkuOrders(BuildQueryModel(new ConditionItem[] { new ConditionItem() { Field = "WAVE_ID", Value = waveId, Method = QueryMethod.EqualsTo } }));
            }
            if (shippingOrders == null || !shippingOrders.Any())
            {
                return new List<v_shipping_detail_list>();
            }
            List<string> orderIds = shippingOrders.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            List<v_shipping_detail_list> orderGoodsDetailViews = _repo.GetByQuery<v_shipping_detail_list>(q => orderIds.Contains(q.SHIPPING_ORDER_ID));
            Dictionary<string, string> OrderStatusDict = CommonMethod.GetSysCodeDictonary("OrderStatus", _unity);

            foreach (var raw in orderGoodsDetailViews)
            {
                // The dictionary indexer throws KeyNotFoundException when an order status has no
                // entry in the OrderStatus code list, which fails the whole listing.
                raw.SOD_UDF1 = OrderStatusDict[raw.ORDER_STATUS_SC.ToString()].ToString();
                // ORDER_QTY minus allocated, picked, reviewed and shipped quantities, e.g. 10 - 4
                // - 3 - 2 - 0 = 1 left over; a null in any term makes the result null.
                var qty1 = raw.ORDER_QTY - raw.ALLOCATED_QTY;
                var qty2 = qty1 - raw.PICKED_QTY;
                var qty3 = qty2 - raw.REVIEWED_QTY;
                var qty4 = qty3 - raw.SHIPPED_QTY;
                decimal cutQty;
                // A zero, negative or null remainder is reported as 0, so the UDF never shows a
                // negative quantity.
                if (qty4 > 0)
                    cutQty = qty4.GetValueOrDefault();
                else
                    cutQty = 0;
                // Convert.ToInt32 rounds to the nearest whole number with ties to even, so 2.5
                // becomes "2" and 3.5 becomes "4".
                raw.SOD_UDF2 = Convert.ToInt32(cutQty).ToString();
            }


            return orderGoodsDetailViews;
        }
#endif

        #region 共通方法
        /// <summary>
        /// 执行原始sql
        /// </summary>
        /// <param name="sql"></param>
        private void ExecSql(string sql)
        {
            _repo.ExecuteSqlCommand(sql);
        }

        


        /// <summary>
        /// 关箱并验证
        /// </summary>
        /// <param name="currentContainer"></param>
        private void CloseContainerAndCheck(shipping_container currentContainer)
        {
            // The container has to be set before Converge, since Converge acts on the data that
            // was set.
            _containerService.SetData(currentContainer);
            _containerService.Converge();
        }


        /// <summary>
        /// Predicate that keeps only counts whose INVCOUNT_ID equals the field _invcountId.
        /// </summary>
        private bool GetInvCount(inv_count x)
        {
            return x.INVCOUNT_ID == _invcountId;
        }
        #endregion
    }
}
