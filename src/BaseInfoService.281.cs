/*
 * Confirms the distribution of receipt lines to one customer. Each public method loads the
 * requested receipt_detail rows and looks up the distributions already on those lines through
 * SearchDistribute. For each line with quantity still open, GenerateDistributes builds the
 * records. The method then caches the distribute-confirm settings for the first row's owner and
 * sets up a resolved IMultiDistributeProcess with the lines, container and settings before calling
 * Confirm. The PX variant first checks that QC is complete and returns quietly when nothing is
 * open. The other variant can filter distributions, cap the total quantity and pass an inventory
 * key and container validation, and it throws when nothing is open.
 */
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

		public void DistributeConfirmToCustomerByPX(string receiptId, List<decimal> lineIds, string customerId, string shippingContainerId) {
			var crudRepository = unity.Resolve<CrudRepositoryBase>();

			var receiptDetailList = crudRepository.GetByQuery<SCM.WMS7.Model.Models.receipt_detail>(n => n.RECEIPT_ID == receiptId && lineIds.Contains(n.LINE_ID), true).ToList();
			if (receiptDetailList.Count == 0) {
				return;
			}
			// Rebuilds lineIds from the rows actually found, so requested ids with no matching row
			// are dropped before searching distributions.
			lineIds = receiptDetailList.Select(n => n.LINE_ID).ToList();
			// Only the first row's CASE_ID is checked, and a BusinessException here stops the
			// whole confirmation.
			CheckQcHistoryCompleted(receiptId, receiptDetailList.First().CASE_ID);

			var distributes = SearchDistribute(receiptId, null, customerId, null, lineIds: lineIds.ToArray());
			var receiptDetailResultList = new List<receipt_detail>();
			var distributeResultList = new List<DistributeDetailQueryDTO>();
			foreach (var receiptDetail in receiptDetailList) {
				// Open quantity is expected minus received minus rejected, for example 10 - 4 - 1
				// = 5. If any term is null, the result is null and becomes 0, so the line is
				// skipped.
				var notDistributeQty = (receiptDetail.EXPECTED_QTY - receiptDetail.RECEIVED_QTY - receiptDetail.REJECTED_QTY).GetValueOrDefault();
				if (notDistributeQty > 0) {
					var resDistributes = new List<DistributeDetailQueryDTO>();
					// GenerateDistributes fills resDistributes for this line, given only the
					// existing distributions of the same receipt line.
					GenerateDistributes(receiptId, receiptDetail, customerId, notDistributeQty, crudRepository, resDistributes, distributes.Where(n => n.RECEIPT_LINE_ID == receiptDetail.LINE_ID).ToList());
					receiptDetailResultList.Add(receiptDetail);
					distributeResultList.AddRange(resDistributes);
				}
			}
			// When no line has open quantity, this variant returns without calling the processor.
			if (receiptDetailResultList.Count == 0) {
				return;
			}
			receiptDetailList = receiptDetailResultList;
			distributes = distributeResultList;

			var sysSetting = unity.Resolve<CacheSysSetting>();
			// The settings are cached by the owner of the first remaining row only.
			sysSetting.CacheDistributeConfirmSetting(receiptDetailList.First().OWNER_ID);

			var processor = unity.Resolve<IMultiDistributeProcess>();
			processor.InitReceivingInfo(receiptDetailList, null);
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

			var distributes = SearchDistribute(receiptId, null, customerId, null, lineIds: lineIds.ToArray());
			if (filter != null) {
				var oldDistributes = distributes;
				distributes = filter.Filter(distributes);
				// When the filter removed any distribution, the lines are narrowed to those still
				// referenced. A null RECEIPT_LINE_ID maps to 0 here.
				if (oldDistributes.Count != distributes.Count) {
					lineIds = distributes.Select(n => n.RECEIPT_LINE_ID.GetValueOrDefault()).ToList();
					receiptDetailList = receiptDetailList.Where(n => lineIds.Contains(n.LINE_ID)).ToList();
				}
			}

			var receiptDetailResultList = new List<receipt_detail>();
			var distributeResultList = new List<DistributeDetailQueryDTO>();
			// Without an appointed quantity, the cap is decimal.MaxValue, so no line is ever cut.
			var qty = appointDistributeQty.HasValue ? appointDistributeQty.Value : decimal.MaxValue;
			var isAppointNotDistributeQty = appointDistributeQty.HasValue;
			// Null arithmetic gives null and the comparison then gives false, so lines with a null
			// quantity are left out like fully received ones.
			var currentQtyReceiptDetailList = receiptDetailList.Where(n => (n.EXPECTED_QTY - n.RECEIVED_QTY - n.REJECTED_QTY) > 0).ToList();
			var lastReceiptDetail = currentQtyReceiptDetailList.LastOrDefault();
			foreach (var receiptDetail in currentQtyReceiptDetailList) {
				var notDistributeQty = (receiptDetail.EXPECTED_QTY - receiptDetail.RECEIVED_QTY - receiptDetail.REJECTED_QTY).GetValueOrDefault();
				if (notDistributeQty != 0) {
					// Lines take the open quantity in order until the cap runs out. For example,
					// with an appointed 7 and open quantities 5 and 4, the first line gets 5 and
					// the second gets 2.
					if (notDistributeQty > qty) {
						notDistributeQty = qty;
					}
					qty -= notDistributeQty;
					// Any appointed quantity left after all lines goes onto the last line. For
					// example, with an appointed 12 and open quantities 5 and 4, the last line
					// gets 4 + 3 = 7.
					if (isAppointNotDistributeQty && receiptDetail == lastReceiptDetail) {
						notDistributeQty += qty;
					}

					var resDistributes = new List<DistributeDetailQueryDTO>();
					GenerateDistributes(receiptId, receiptDetail, customerId, notDistributeQty, crudRepository, resDistributes, distributes.Where(n => n.RECEIPT_LINE_ID == receiptDetail.LINE_ID).ToList());
					receiptDetailResultList.Add(receiptDetail);
					distributeResultList.AddRange(resDistributes);
				}
			}
			if (receiptDetailResultList.Count == 0) {
				// Unlike the PX variant, having no line with open quantity is reported as a
				// business error.
				throw new BusinessException(C.R("WebApiService_000185"));
			}
			receiptDetailList = receiptDetailResultList;
			distributes = distributeResultList;

			var sysSetting = unity.Resolve<CacheSysSetting>();
			sysSetting.CacheDistributeConfirmSetting(receiptDetailList.First().OWNER_ID);

			var processor = unity.Resolve<IMultiDistributeProcess>();
			processor.InitReceivingInfo(receiptDetailList, null);
			processor.ShippingContainerId = shippingContainerId;
			processor.SetSysSetting(sysSetting);
			// Only this variant passes the inventory key and container validation to the
			// processor.
			processor.InvKey = invKey;
			processor.ContainerValidation = containerValidation;
			processor.Confirm(distributes);
		}

		/// <summary>
		/// Checks that the QC of the case on the receipt is done: a QC line of that receipt and case
		/// still New or Processing stops the distribution.
		/// </summary>
		private void CheckQcHistoryCompleted(string receiptId, string caseId)
		{
			var openQc = unity.Resolve<CrudRepositoryBase>().GetByQuery<qc_detail>(q => q.RECEIPT_ID == receiptId && q.CASE_ID == caseId
				&& q.QC_STATUS_SC < SCM.WMS7.DTO.Enum.QcStatus.Complete);
			if (openQc.Count > 0)
			{
				// The message joins resource texts for receipt, case and QC status with the
				// receipt and case ids.
				throw new BusinessException(C.R("RECEIPT_ID") + ":" + receiptId + "," + C.R("CASE_ID") + ":" + caseId + "," + C.R("QC_STATUS_SC"));
			}
		}
	}
}
