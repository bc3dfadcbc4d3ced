/*
 * Part of the base-info service that answers receiving and wave-shipping queries and spreads
 * received quantity over distribution lines. SearchReceivingSummary turns receipt or external
 * receipt ids into one summary row per receipt and SKU, with the LPNs seen in that pair's history.
 * GenerateDistributes hands a quantity to distribute lines in list order and puts any remainder on
 * the last line. SearchWaveDistributeConfirmGroupByCustomer totals a wave's open shipping lines
 * per customer, using SearchCustomer for customer fields and, when asked, GetSkuInfoByBarcode for
 * SKU details. Services and repositories are resolved from the unity container, either the class's
 * own or one passed in.
 */
using AutoMapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Cache;
using Quantum.Framework.Cloud;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Handoff.Cache;
using Quantum.FrameWorkCore.Handoff.Log;
using Quantum.FrameWorkCore.Handoff.Lru;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration.IService;
using SCM.Contract.Cloud;
using SCM.Contract.Common;
using SCM.Contract.ConvertValue;
using SCM.Contract.Message;
using SCM.Contract.Message.Constants;
using SCM.Contract.RoleManage;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.ModelDtoMapper;
using SCM.WMS7.DS.ConfigurationDs;
using SCM.WMS7.DS.PathwayDs;
using SCM.WMS7.DS.Store;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.IO;
using SCM.WMS7.DTO.LM;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Schedular;
using SCM.WMS7.Schedular.Jobs.MDS;
using SCM.WMS7.Schedular.Jobs.Shipping;
using SCM.WMS7.Schedular.Jobs.WMS;
using SCM.WMS7.Service.Cloud;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LM;
using SCM.WMS7.Service.LM.Data;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.SysCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Exception;
using SCM.WMS7.Service.Common.Extension;
using SCM.WMS7.Service.CommonClass;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息服务
    /// </summary>
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService,
        IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Builds receiving summary rows. The caller's filter: isReceiving null keeps every group,
        /// true keeps groups whose received total is non-zero, and false keeps groups whose
        /// received total is zero or negative.
        /// </summary>
        public List<ReceiptDetailHistoryQuerySummaryDTO> SearchReceivingSummary(List<string> externalIds, List<string> receiptIds,
            string skuId, bool? isReceiving, PageInfo pageInfo)
        {
            List<ReceiptDetailHistoryQuerySummaryDTO> listResult = new List<ReceiptDetailHistoryQuerySummaryDTO>();
            IReceiptService receiptService = this.unity.Resolve<IReceiptService>();
            //通过处理原因单ID获取对应入库单id
            if (receiptIds == null || receiptIds.Count == 0)
            {
                // External ids are only looked up when no receipt ids were given, so explicit
                // receipt ids take precedence.
                if (externalIds != null && externalIds.Count > 0)
                {
                    List<VReceiptListQueryDTO> receiptList = receiptService.SearchReceiptAll(
                        CommonMethod.BuildSearchParameters(1,
                        new ConditionItem { Field = "EXTERNAL_RECEIPT_ID", Method = QueryMethod.In, Value = externalIds }), null, null).ToList();
                    // None of the external ids matched a receipt, so there is nothing to summarise
                    // and an empty list is returned.
                    if (receiptList.Count == 0)
                    {
                        return listResult;
                    }
                    receiptIds = receiptList.Select(n => n.RECEIPT_ID).ToList();
                }
            }

            //入库单
            SearchParameters searchParameters;
            searchParameters = CommonMethod.BuildSearchParameters(
                new ConditionItem { Field = "RECEIPT_ID", Method = QueryMethod.In, Value = receiptIds });
            //商品
            if (!string.IsNullOrEmpty(skuId))
            {
                // The SKU argument may be a barcode; it can resolve to several SKU ids, so the
                // condition uses In rather than equality.
                List<string> skuIds = GetSkuIdBySkuBarcode(null, skuId);
                searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.In, Value = skuIds });
            }
            //入库单明细
            if (pageInfo == null)
            {
                pageInfo = new PageInfo();
            }
            // The caller's page size is overridden so that, in effect, every detail line comes
            // back in one page, ordered by receipt and line.
            pageInfo.PageSize = 9999;
            pageInfo.SortField = "RECEIPT_ID, LINE_ID";
            searchParameters.PageInfo = pageInfo;
            List<ReceiptDetailQueryDTO> listReceiptDetail = receiptService.SearchReceiptDetail(searchParameters);
            //入库单明细处理记录
            if (listReceiptDetail.Count > 0)
            {
                // The same searchParameters and pageInfo object is reused for the history query,
                // so the detail sort must be cleared first or it would still apply.
                pageInfo.SortField = null;
                List<ReceiptDetailHistoryQueryDTO> receiptHistories = receiptService.SearchReceiptHistory(searchParameters);
                // Detail lines are merged per receipt and SKU. Two lines of one SKU on a receipt
                // become one row whose quantities are summed and whose LINE_ID and statuses come
                // from the first line.
                var groupListReceiptDetail = listReceiptDetail.GroupBy(n => new { n.RECEIPT_ID, n.SKU_ID });
                // History rows are keyed with the same union key built at 143, so each summary row
                // can find its history with one lookup.
                Dictionary<string, List<ReceiptDetailHistoryQueryDTO>> dicReceiptHistories = receiptHistories.
                                GroupBy(n => new { n.RECEIPT_ID, n.SKU_ID }).
                                    ToDictionary(n => CommonMethod.MergeFieldToUnionKey(n.Key.RECEIPT_ID, n.Key.SKU_ID),
                                    n => n.ToList());
                SysCodeSetting distributeStatusSetting = new SysCodeSetting(SysCodeSetting.DISTRIBUTE_STATUS, unity);
                SysCodeSetting receiptStatusSetting = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS, unity);
                foreach (var group in groupListReceiptDetail)
                {
                    ReceiptDetailQueryDTO detail = group.First();
                    // A null sum counts as zero, so groups with no received quantity fall on the
                    // "not receiving" side of the filter below.
                    decimal receivedQty = group.Sum(n => n.RECEIVED_QTY) ?? 0;
                    if (!isReceiving.HasValue || (isReceiving.Value && receivedQty != 0) || (!isReceiving.Value && !(receivedQty > 0)))
                    {
                        ReceiptDetailHistoryQuerySummaryDTO order = new ReceiptDetailHistoryQuerySummaryDTO
                        {
                            RECEIPT_ID = detail.RECEIPT_ID,
                            EXTERNAL_RECEIPT_ID = detail.EXTERNAL_RECEIPT_ID,
                            LINE_ID = detail.LINE_ID,
                            SKU_ID = detail.SKU_ID,
                            SKU_NAME = detail.SKU_NAME,
                            OWNER_ID = detail.OWNER_ID,
                            PACK_ID = detail.PACK_ID,
                            UOM_ID = detail.UOM_ID,
                            EA_UOM_ID = detail.EA_UOM_ID,
                            PACK_QTY = detail.PACK_QTY,
                            EXPECTED_QTY = group.Sum(n => n.EXPECTED_QTY),
                            RECEIVED_QTY = receivedQty,
                            DISTRIBUTE_STATUS_SC = detail.DISTRIBUTE_STATUS_SC,
                            DISTRIBUTE_STATUS_DESC = distributeStatusSetting.GetDetailName(Convert.ToString(detail.DISTRIBUTE_STATUS_SC)),
                            RECEIPT_STATUS_SC = detail.RECEIPT_STATUS_SC,
                            RECEIPT_STATUS_DESC = receiptStatusSetting.GetDetailName(detail.RECEIPT_STATUS_SC),
                            LPN_IDs = new List<string>()
                        };
                        string receiptKey = CommonMethod.MergeFieldToUnionKey(detail.RECEIPT_ID, detail.SKU_ID);
                        if (dicReceiptHistories.ContainsKey(receiptKey))
                        {
                            List<ReceiptDetailHistoryQueryDTO> receiptDetail = dicReceiptHistories[receiptKey];
                            // Only non-empty LPN ids are kept, each once. A group with no history
                            // keeps the empty list set above.
                            order.LPN_IDs = receiptDetail.Where(n => !string.IsNullOrEmpty(n.LPN_ID)).Select(n => n.LPN_ID).Distinct().ToList();
                        }
                        listResult.Add(order);
                    }
                }
                List<ReceiptDetailHistoryQuerySummaryDTO> listResultOrder = new List<ReceiptDetailHistoryQuerySummaryDTO>();
                // Convert.ToBoolean maps a zero received quantity to false. Ordering false before
                // true lists groups with nothing received first, then received ones, each keeping
                // its original receipt and line order.
                foreach (var item in listResult.GroupBy(n => Convert.ToBoolean(n.RECEIVED_QTY)).OrderBy(n => n.Key))
                {
                    listResultOrder.AddRange(item.ToList());
                }
                listResult = listResultOrder;
            }
            return listResult;
        }

        /// <summary>
        /// Fills DISTRIBUTE_QTY on the lines in distributes. When distributes2 is null it is loaded
        /// for the detail's receipt line and customer. A missing detail, or no distribute lines,
        /// raises a BusinessException.
        /// </summary>
        private void GenerateDistributes(string receiptId, receipt_detail receiptDetail, string customerId, decimal distributeQty, CrudRepositoryBase repo,
            List<DistributeDetailQueryDTO> distributes, List<DistributeDetailQueryDTO> distributes2 = null)
        {
            if (receiptDetail == null)
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000189"), receiptId));
            }
            if (distributes2 == null)
            {
                distributes2 = SearchDistribute(receiptId, null, customerId,
                    null, false, null, true, false, false, receiptDetail.LINE_ID);
            }
            if (distributes2 == null || distributes2.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000190"), receiptDetail.SKU_ID));
            }
            // The loaded lines are appended, so any lines the caller already put in distributes
            // are also filled, and they come first.
            distributes.AddRange(distributes2);

            ///分配数量规则
            foreach (DistributeDetailQueryDTO item in distributes)
            {
                // A line's open balance is ordered minus already distributed. Lines with nothing
                // open are skipped and their DISTRIBUTE_QTY is left as it was.
                decimal balanceDistribute = item.ORDER_QTY - item.DISTRIBUTED_QTY;
                if (balanceDistribute <= decimal.Zero)
                {
                    continue;
                }
                ///剩余分配大于0，进公平分配逻辑
                if (balanceDistribute >= distributeQty)
                {
                    item.DISTRIBUTE_QTY = distributeQty;
                    distributeQty = 0;
                }
                else
                {
                    item.DISTRIBUTE_QTY = balanceDistribute;
                    distributeQty = distributeQty - balanceDistribute;
                }
                if (distributeQty == decimal.Zero)
                    break;
            }
            ///如果还有剩余数量，则分配到最后一个客户上
            if (distributeQty > decimal.Zero)
                distributes.Last().DISTRIBUTE_QTY += distributeQty;
        }

        /// <summary>
        /// 查询波次出库分配确认客户纬度信息
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="skuId"></param>
        /// <param name="inCludeSkuInfo"></param>
        /// <param name="pageInfo"></param>
        /// <returns></returns>
        public ShippingWaveDistributeConfirmGroupByCustomerRequest SearchWaveDistributeConfirmGroupByCustomer(string waveId, string skuId, bool inCludeSkuInfo, 
            PageInfo pageInfo)
        {
            // DISTRIBUTE_CUSTOMER_LIST starts empty so that early returns still give callers a
            // list, not null.
            ShippingWaveDistributeConfirmGroupByCustomerRequest result = new ShippingWaveDistributeConfirmGroupByCustomerRequest
            {
                DISTRIBUTE_CUSTOMER_LIST = new List<ShippingWaveDistributeConfirmGroupByCustomerDTO>()
            };
            // The SKU argument may be a barcode; it is resolved within the wave's context to a
            // single SKU id used for every filter below.
            skuId = CommonMethod.GetSkuIDBySkuBarcode("WAVE", waveId, null, skuId, this.unity);
            IShippingWaveService shippingWaveService = this.unity.Resolve<IShippingWaveService>();
            IShippingService shippingService = this.unity.Resolve<IShippingService>();
            List<WaveDetailQueryDTO> waveDetails = shippingWaveService.GetDetails(waveId);
            if (waveDetails.Count == 0)
            {
                return result;
            }
            List<string> shippingOrderIds = waveDetails.Select(n => n.SHIPPING_ORDER_ID).ToList();
            // The detail search is capped at 9999 rows. Lines in Shipped status are treated as
            // closed and excluded.
            SearchParameters serachParameters = CommonMethod.BuildSearchParameters(9999, new ConditionItem
            {
                Field = "SHIPPING_ORDER_ID",
                Method = QueryMethod.In,
                Value = shippingOrderIds,
            }, new ConditionItem { Field = "SKU_ID", Value = skuId },
            //这里使用SHIPPED表示关闭
                new ConditionItem
                {
                    Field = "ORDER_STATUS_SC",
                    Method = QueryMethod.NEQ,
                    Value = OrderStatus.Shipped,
                });
            //检索出库单明细
            List<ShippingOrderDetailQueryDTO> shippingOrderDetails = shippingService.SearchDetail(serachParameters);
            // Customers come from the wave details, and each group holds that customer's shipping
            // orders in the wave.
            var group = waveDetails.GroupBy(n => n.CUSTOMER_ID);
            string[] customerIds = group.Select(n => n.Key).ToArray();
            // Customer master rows are fetched in one query for all wave customers, with the page
            // size equal to the number of distinct customers.
            List<CustomerQueryDTO> customers = SearchCustomer(CommonMethod.BuildSearchParameters(customerIds.Length, new ConditionItem
            {
                Field = "CUSTOMER_ID",
                Method = QueryMethod.In,
                Value = customerIds,
            }));
            foreach (var gourpWaveDetails in group)
            {
                WaveDetailQueryDTO customer = gourpWaveDetails.First();
                string[] gShippingOrderIds = gourpWaveDetails.Select(n => n.SHIPPING_ORDER_ID).ToArray();
                List<ShippingOrderDetailQueryDTO> groupShippingDetails = shippingOrderDetails.Where(n => gShippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
                // A customer whose orders have no open line for this SKU gets no row at all.
                if (groupShippingDetails.Count == 0)
                {
                    continue;
                }
                ShippingOrderDetailQueryDTO shippingOrderDetail = groupShippingDetails.First();
                // First throws if a wave customer is missing from the customer search, so every
                // customer on the wave must exist there.
                CustomerQueryDTO customerQueryDTO = customers.First(n => n.CUSTOMER_ID == gourpWaveDetails.Key);
                // Pack and unit come from the customer's first open line, while PACK_QTY is fixed
                // at 1. PLAN_DISTRIBUTED_QTY reads SOD_UDF5 as a decimal: empty counts as zero,
                // and a non-numeric value makes Convert.ToDecimal throw.
                ShippingWaveDistributeConfirmGroupByCustomerDTO dto = new ShippingWaveDistributeConfirmGroupByCustomerDTO
                {
                    CUSTOMER_ID = customer.CUSTOMER_ID,
                    CUSTOMER_NAME = customer.CUSTOMER_NAME,
                    CUSTOMER_UDF1 = customerQueryDTO.CUSTOMER_UDF1,
                    CUSTOMER_UDF2 = customerQueryDTO.CUSTOMER_UDF2,
                    CUSTOMER_UDF3 = customerQueryDTO.CUSTOMER_UDF3,
                    CUSTOMER_UDF4 = customerQueryDTO.CUSTOMER_UDF4,
                    CUSTOMER_UDF5 = customerQueryDTO.CUSTOMER_UDF5,
                    CUSTOMER_UDF6 = customerQueryDTO.CUSTOMER_UDF6,
                    CUSTOMER_UDF7 = customerQueryDTO.CUSTOMER_UDF7,
                    CUSTOMER_UDF8 = customerQueryDTO.CUSTOMER_UDF8,
                    CUSTOMER_UDF9 = customerQueryDTO.CUSTOMER_UDF9,
                    CUSTOMER_UDF10 = customerQueryDTO.CUSTOMER_UDF10,
                    DISTRIBUTE_SEQUENCE = customerQueryDTO.DISTRIBUTE_SEQUENCE.GetValueOrDefault(),
                    SKU_ID = skuId,
                    PACK_ID = shippingOrderDetail.PACK_ID,
                    PACK_QTY = decimal.One,
                    UOM_ID = shippingOrderDetail.UOM_ID,
                    ORDER_QTY = groupShippingDetails.Sum(n => n.ORDER_QTY),
                    PLAN_DISTRIBUTED_QTY = groupShippingDetails.Sum(n => string.IsNullOrEmpty(n.SOD_UDF5) ? decimal.Zero : Convert.ToDecimal(n.SOD_UDF5)),
                    ALLOCATED_QTY = groupShippingDetails.Sum(n => n.ALLOCATED_QTY),
                    PICKED_QTY = groupShippingDetails.Sum(n => n.PICKED_QTY),
                    SHIPPED_QTY = groupShippingDetails.Sum(n => n.SHIPPED_QTY),
                    SHIPPING_ORDRE_ID_LIST = groupShippingDetails.Select(n => n.SHIPPING_ORDER_ID).ToList(),
                };
                result.DISTRIBUTE_CUSTOMER_LIST.Add(dto);
            }
            foreach (var item in result.DISTRIBUTE_CUSTOMER_LIST)
            {
                // Example: plan 10, allocated 3, picked 2, shipped 1. Distributed is 6 and
                // undistributed is 4. The undistributed figure goes negative when more has moved
                // than was planned.
                item.DISTRIBUTED_QTY = item.ALLOCATED_QTY + item.PICKED_QTY + item.SHIPPED_QTY;
                item.UNDISTRIBUTED_QTY = item.PLAN_DISTRIBUTED_QTY - item.DISTRIBUTED_QTY;
            }
            if (pageInfo != null)
            {
                // pageInfo is used only to order the rows by its sort fields. No paging is
                // applied.
                result.DISTRIBUTE_CUSTOMER_LIST = result.DISTRIBUTE_CUSTOMER_LIST.OrderByType(pageInfo.SplitSortField());
            }
            // The non-short-circuit & evaluates both sides. SKU info is fetched only when at least
            // one customer row exists, which also guarantees shippingOrderDetails is not empty.
            if (result.DISTRIBUTE_CUSTOMER_LIST.Count > 0 & inCludeSkuInfo)
            {
                // The owner is taken from the first open line. "N", "N" skips lot template and
                // pack lines, and the service's own container is passed in, so wh is not needed.
                result.SKU_INFO = GetSkuInfoByBarcode(shippingOrderDetails.First().OWNER_ID, skuId, "N", "N", null, unity);
            }
            return result;
        }

        /// <summary>
        /// 根据条码得到SKU信息: the first v_sku_list row of the owner (its SKU owner) whose SKU the barcode
        /// resolves to, with the lot template lines (isgetlottemplate "Y", without RECEIPT_ID /
        /// RECEIPT_LINE_ID / SKU_PACK) and the pack lines (isgetpacldetail "Y"); null when none.
        /// </summary>
        public VSkuListQueryDTO GetSkuInfoByBarcode(string ownerid, string skuid, string isgetlottemplate, string isgetpacldetail, SCM.RoleManage.DTO.WHConfigQueryDTO wh, IWmsWorkContext unity)
        {
            // Without a context, the container is built from the warehouse config. wh is passed by
            // ref, so the caller's variable may be updated.
            if (unity == null)
            {
                unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            }
            // The owner is converted to its SKU owner before the barcode lookup, so the later
            // owner filter compares against the SKU owner.
            ownerid = CommonMethod.ConvertSkuOwner(ownerid, unity);
            // One barcode can map to several SKU ids. Every v_sku_list row with any of them is
            // loaded.
            List<string> skuids = CommonMethod.GetSkuIDBySkuBarcode(ownerid, skuid, unity);
            var skuList = unity.Resolve<CrudRepository<v_sku_list>>().GetByQuery(s => skuids.Contains(s.SKU_ID));
            // With no owner, rows from every owner stay in the list and the first one returned is
            // used.
            if (!string.IsNullOrEmpty(ownerid))
            {
                skuList = skuList.Where(w => w.OWNER_ID == ownerid).ToList();
            }
            if (skuList.Count == 0)
            {
                return null;
            }
            VSkuListQueryDTO skudto = new VSkuListQueryDTO();
            WmsAutoMapper.Mapper.Map<v_sku_list, VSkuListQueryDTO>(skuList[0], skudto);
            skudto = skudto.ToConvertValue<VSkuListQueryDTO>();
            // The flags are compared to the exact string "Y". Any other value, including "y" or
            // null, skips that part.
            if (isgetlottemplate == "Y")
            {
                // Receipt id, receipt line id and SKU pack attributes are left out. The remaining
                // lines are ordered by their attribute sequence number.
                var lotTemplateDetails = unity.Resolve<CrudRepository<lot_template_detail>>().GetByQuery(s => s.LOT_TEMPLATE_ID == skudto.LOT_TEMPLATE_ID)
                    .Where(s => s.LOT_ATTR_FIELD != "RECEIPT_ID" && s.LOT_ATTR_FIELD != "RECEIPT_LINE_ID" && s.LOT_ATTR_FIELD != "SKU_PACK")
                    .OrderBy(n => n.LOT_ATTR_SEQNO).ToList();
                skudto.LotTemplateDetailList = WmsAutoMapper.Mapper.Map<List<lot_template_detail>, List<LotTemplateDetailQueryDTO>>(lotTemplateDetails);
            }
            if (isgetpacldetail == "Y")
            {
                var pack = unity.Resolve<CrudRepository<pack>>().GetByID(skudto.PACK_ID);
                var packDetails = unity.Resolve<CrudRepository<pack_detail>>().GetByQuery(s => s.PACK_ID == skudto.PACK_ID);
                var packDetailDtos = WmsAutoMapper.Mapper.Map<List<pack_detail>, List<PackDetailQueryDTO>>(packDetails);
                // A pack missing from the pack table leaves PACK_NAME null on every pack line
                // instead of failing.
                packDetailDtos.ForEach(item => item.PACK_NAME = pack?.PACK_NAME);
                skudto.PackDetailList = packDetailDtos;
            }
            return skudto;
        }

        /// <summary>
        /// 客户查询(按查询条件)
        /// </summary>
        private List<CustomerQueryDTO> SearchCustomer(SearchParameters searchParameters)
        {
            // The customer service is resolved on each call and given the parameters unchanged.
            return unity.Resolve<SCM.WMS7.Service.IService.ICustomersService>().GetCustomerQueryDTOByParam(searchParameters);
        }
    }
}
