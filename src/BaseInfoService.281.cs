using System;
using System.Collections.Generic;
using System.Linq;

using System.Linq.Expressions;

using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCoreValidate;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ConstVal;
using Quantum.FrameWorkCore.DataEncrypt;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Sqlbuilder;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.SuperMap;
using Quantum.FrameWorkCore.Utilities;
using Quantum.FrameWorkCore.Settings;
using Quantum.FrameWorkCore.Validation;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Applications;

using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;

using SCM.WMS7.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Execption;
using SCM.WMS7.Service.Common.FilterValidData;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Distribute;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CacheSummary;
namespace SCM.WMS7.Service {
    /// <summary>
	/// BaseInfoService服务
	/// </summary>
	public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService {
		public List<ReceiptDetailHistoryQuerySummaryDTO> SearchReceivingSummary(List<string> externalIds, List<string> receiptIds, string skuId, bool? isReceiving, Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo pageInfo) {
			var result = new List<ReceiptDetailHistoryQuerySummaryDTO>();
			var services = unity.Resolve<IReceiptService>();

			if (receiptIds == null || receiptIds.Count == 0) {
				if (externalIds != null && externalIds.Count > 0) {
					// The receipt ids are looked up from the external ids only when no receipt ids
					// are given. If nothing matches, the result is empty.
					var receiptList = services.SearchReceiptAll(CommonMethod.BuildSearchParameters(
						1, new ConditionItem { Field = "EXTERNAL_RECEIPT_ID", Method = QueryMethod.IN, Value = externalIds }), null, null);
					if (receiptList.Count == 0) {
						return result;
					}
					receiptIds = receiptList.Select(n => n.RECEIPT_ID).ToList();
				}
			}

			var search = CommonMethod.BuildSearchParameters(new ConditionItem {
				Field = "RECEIPT_ID",
				Method = QueryMethod.IN,
				Value = receiptIds
			});
			if (!string.IsNullOrEmpty(skuId)) {
				var skuIdList = GetSkuIdBySkuBarcode(null, skuId);
				search.QueryModel.Items.Add(new ConditionItem {
					Field = "SKU_ID",
					Method = QueryMethod.IN,
					Value = skuIdList
				});
			}

			if (pageInfo == null) {
				pageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo();
			}
			pageInfo.PageSize = 9999;
			// The header fields of each summary come from the first detail row of its group. This
			// sort makes that row the lowest line of the receipt.
			pageInfo.SortField = "RECEIPT_ID, LINE_ID";
			search.PageInfo = pageInfo;

			var receiptList2 = services.SearchReceiptDetail(search);
			if (receiptList2.Count > 0) {
				// The history query reuses the same conditions and this page object, but without
				// the sort.
				pageInfo.SortField = null;
				var historyList = services.SearchReceiptHistory(search);

				var rgs = receiptList2.GroupBy(n => new { n.RECEIPT_ID, n.SKU_ID });
				// The key must be built the same way as the lookup key further down, or no pallets
				// are found.
				var hgs = historyList.GroupBy(n => new { n.RECEIPT_ID, n.SKU_ID }).ToDictionary(n => CommonMethod.MergeFieldToUnionKey(new string[] { n.Key.RECEIPT_ID, n.Key.SKU_ID }), n => n.ToList());

				var distributeStatusSet = new SysCodeSetting(SysCodeSetting.DISTRIBUTE_STATUS, unity);
				var receiptStatusSet = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS, unity);
				foreach (var group in rgs) {
					var firstRecord = group.First();
					var receivedQty = group.Sum(n => n.RECEIVED_QTY);
					// true keeps only groups with some received quantity. false keeps only groups
					// with none. null keeps all.
					if (isReceiving.HasValue && ((isReceiving.Value && receivedQty == 0) || (!isReceiving.Value && receivedQty > 0))) {
						continue;
					}
					var summary = new ReceiptDetailHistoryQuerySummaryDTO {
						RECEIPT_ID = firstRecord.RECEIPT_ID,
						EXTERNAL_RECEIPT_ID = firstRecord.EXTERNAL_RECEIPT_ID,
						LINE_ID = firstRecord.LINE_ID,
						SKU_ID = firstRecord.SKU_ID,
						SKU_NAME = firstRecord.SKU_NAME,
						OWNER_ID = firstRecord.OWNER_ID,
						PACK_ID = firstRecord.PACK_ID,
						UOM_ID = firstRecord.UOM_ID,
						EA_UOM_ID = firstRecord.EA_UOM_ID,
						PACK_QTY = firstRecord.PACK_QTY,
						EXPECTED_QTY = group.Sum(n => n.EXPECTED_QTY),
						RECEIVED_QTY = receivedQty,
						DISTRIBUTE_STATUS_SC = firstRecord.DISTRIBUTE_STATUS_SC,
						DISTRIBUTE_STATUS_DESC = distributeStatusSet.GetDetailName(Convert.ToString(firstRecord.DISTRIBUTE_STATUS_SC)),
						RECEIPT_STATUS_SC = firstRecord.RECEIPT_STATUS_SC,
						RECEIPT_STATUS_DESC = receiptStatusSet.GetDetailName(firstRecord.RECEIPT_STATUS_SC),
						LPN_IDs = new List<string>(),
					};

					var hKey = CommonMethod.MergeFieldToUnionKey(new string[] { firstRecord.RECEIPT_ID, firstRecord.SKU_ID });
					if (hgs.ContainsKey(hKey)) {
						var historyListFromKey = hgs[hKey];
						// Blank pallet ids are dropped and duplicates are collapsed. Groups with
						// no history keep an empty list.
						summary.LPN_IDs = historyListFromKey.Where(n => !string.IsNullOrEmpty(n.LPN_ID)).Select(n => n.LPN_ID).Distinct().ToList();
					}
					result.Add(summary);
				}

				var resultList = new List<ReceiptDetailHistoryQuerySummaryDTO>();
				// Convert.ToBoolean on a quantity is false only for zero. Ordering by it puts
				// zero-received groups first and keeps their order otherwise. For example,
				// received quantities 5, 0, 3 come out as 0, 5, 3.
				foreach (var group in result.GroupBy(n => Convert.ToBoolean(n.RECEIVED_QTY)).OrderBy(n => n.Key)) {
					resultList.AddRange(group.ToList());
				}
				result = resultList;
			}

			return result;
		}

		public void DistributeConfirmToCustomerByPX(string receiptId, List<decimal> lineIds, string customerId, string shippingContainerId) {
			var crudRepository = unity.Resolve<CrudRepositoryBase>();

			var receiptDetailList = crudRepository.GetByQuery<SCM.WMS7.Model.Models.receipt_detail>(n => n.RECEIPT_ID == receiptId && lineIds.Contains(n.LINE_ID), true).ToList();
			if (receiptDetailList.Count == 0) {
				return;
			}
			// Requested line ids that do not exist on the receipt are dropped here.
			lineIds = receiptDetailList.Select(n => n.LINE_ID).ToList();
			// The QC check runs before anything is distributed, using the case of the first line.
			CheckQcHistoryCompleted(receiptId, receiptDetailList.First().CASE_ID);

			var distributes = SearchDistribute(receiptId, customerId: customerId, searchSummary: true, varietyCompatible: false, linkWithLineId: lineIds.ToArray());
			var receiptDetailResultList = new List<receipt_detail>();
			var distributeResultList = new List<DistributeDetailQueryDTO>();
			foreach (var receiptDetail in receiptDetailList) {
				// Open quantity is expected minus received minus rejected. A null in any of them
				// counts as 0 and the line is skipped.
				var notDistributeQty = (receiptDetail.EXPECTED_QTY - receiptDetail.RECEIVED_QTY - receiptDetail.REJECTED_QTY).GetValueOrDefault();
				if (notDistributeQty != 0) {
					var resDistributes = new List<DistributeDetailQueryDTO>();
					GenerateDistributes(receiptId, receiptDetail, customerId, notDistributeQty, crudRepository, resDistributes, distributes.Where(n => n.RECEIPT_LINE_ID == receiptDetail.LINE_ID).ToList());
					receiptDetailResultList.Add(receiptDetail);
					distributeResultList.AddRange(resDistributes);
				}
			}
			if (receiptDetailResultList.Count == 0) {
				return;
			}
			// Only lines that produced distributes are handed to the processor.
			receiptDetailList = receiptDetailResultList;
			distributes = distributeResultList;

			var sysSetting = unity.Resolve<CacheSysSetting>();
			// All lines belong to one receipt, so the settings are cached for the first line's
			// owner.
			sysSetting.CacheDistributeConfirmSetting(receiptDetailList.First().OWNER_ID);

			var processor = unity.Resolve<IMultiDistributeProcess>();
			processor.InitReceivingInfo(receiptDetailList);
			processor.ShippingContainerId = shippingContainerId;
			processor.SetSysSetting(sysSetting);
			processor.Confirm(distributes);
		}

		public void DistributeConfirmToCustomer(string receiptId, List<decimal> lineIds, string customerId, string shippingContainerId, InvKey invKey = null, decimal? appointDistributeQty = null, IValidation containerValidation = null, IFilterValidData<DistributeDetailQueryDTO> filter = null) {
			var crudRepository = unity.Resolve<CrudRepositoryBase>();

			var receiptDetailList = crudRepository.GetByQuery<SCM.WMS7.Model.Models.receipt_detail>(n => n.RECEIPT_ID == receiptId && lineIds.Contains(n.LINE_ID), true).ToList();
			if (receiptDetailList.Count == 0) {
				return;
			}
			lineIds = receiptDetailList.Select(n => n.LINE_ID).ToList();

			var distributes = SearchDistribute(receiptId, customerId: customerId, searchSummary: true, varietyCompatible: false, linkWithLineId: lineIds.ToArray());
			if (filter != null) {
				var oldDistributes = distributes;
				distributes = filter.Filter(distributes);
				// If the filter drops entries, only lines that still have a distribute are kept.
				// If it drops all of them, the method throws below.
				if (oldDistributes.Count != distributes.Count) {
					lineIds = distributes.Select(n => n.RECEIPT_LINE_ID).ToList();
					receiptDetailList = receiptDetailList.Where(n => lineIds.Contains(n.LINE_ID)).ToList();
				}
			}

			var receiptDetailResultList = new List<receipt_detail>();
			var distributeResultList = new List<DistributeDetailQueryDTO>();
			// With a cap, each line takes the smaller of its open quantity and what is left of the
			// cap. The last line also takes whatever remains. With a cap of 10 and open quantities
			// 4 and 3, the lines get 4 and 6. With a cap of 5, they get 4 and 1. Without a cap,
			// the limit is decimal.MaxValue, so each line takes its full open quantity.
			var qty = appointDistributeQty.HasValue ? appointDistributeQty.Value : decimal.MaxValue;
			var isAppointNotDistributeQty = appointDistributeQty.HasValue;
			// Only lines with a positive open quantity are kept. A null quantity makes the
			// comparison false, so that line is skipped.
			var currentQtyReceiptDetailList = receiptDetailList.Where(n => (n.EXPECTED_QTY - n.RECEIVED_QTY - n.REJECTED_QTY) > 0).ToList();
			var lastReceiptDetail = currentQtyReceiptDetailList.LastOrDefault();
			foreach (var receiptDetail in currentQtyReceiptDetailList) {
				var notDistributeQty = (receiptDetail.EXPECTED_QTY - receiptDetail.RECEIVED_QTY - receiptDetail.REJECTED_QTY).GetValueOrDefault();
				// This check comes before the cap is applied. Lines reached after the cap is used
				// up still go through with a quantity of 0.
				if (notDistributeQty != 0) {
					if (notDistributeQty > qty) {
						notDistributeQty = qty;
					}
					qty -= notDistributeQty;
					if (isAppointNotDistributeQty && receiptDetail == lastReceiptDetail) {
						notDistributeQty += qty;
					}

					var resDistributes = new List<DistributeDetailQueryDTO>();
					GenerateDistributes(receiptId, receiptDetail, customerId, notDistributeQty, crudRepository, resDistributes, distributes.Where(n => n.RECEIPT_LINE_ID == receiptDetail.LINE_ID).ToList());
					receiptDetailResultList.Add(receiptDetail);
					distributeResultList.AddRange(resDistributes);
				}
			}
			// Unlike the PX variant, this method throws instead of returning when no line has
			// anything to distribute.
			if (receiptDetailResultList.Count == 0) {
				throw new BusinessException(C.R("WebApiService_000185"));
			}
			receiptDetailList = receiptDetailResultList;
			distributes = distributeResultList;

			var sysSetting = unity.Resolve<CacheSysSetting>();
			sysSetting.CacheDistributeConfirmSetting(receiptDetailList.First().OWNER_ID);

			var processor = unity.Resolve<IMultiDistributeProcess>();
			processor.InitReceivingInfo(receiptDetailList);
			processor.ShippingContainerId = shippingContainerId;
			processor.SetSysSetting(sysSetting);
			processor.InvKey = invKey;
			processor.ContainerValidation = containerValidation;
			processor.Confirm(distributes);
		}
	}
}
