/*
 * Imports production receipts. The inherited _processDataDic holds the incoming rows in groups,
 * and _orderInfo holds the receipts already stored for their external receipt IDs, which
 * LoadOrderInfo fills. CheckOrder rejects an external ID that already has a receipt past New
 * status. RemoveOpenOrder batch-deletes the remaining stored receipts for the incoming IDs.
 * BuildOrders turns each group into one receipt with numbered detail lines, and CreatOrders passes
 * them to ReceiptAppService. CreatOrders reads the list BuildOrders fills, so BuildOrders must run
 * first.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.CustomsDeclaration.DRADERA;

namespace SCM.WMS7.Service.CustomsDeclaration.DRADERA
{
    public class ImportProductionReceiptService : ImportBaseService<ProductionReceiptDTO, ReceiptInfo, ReceiptEditDTO>
    {
        #region Field

        private ReceiptAppService _receiptAppService;
        private List<ReceiptEditDTO> _receipts;

        #endregion

        protected override string[] KeyFields => new string[] { "EXTERNAL_RECEIPT_ID", "OWNER_ID", "VENDOR_ID", "CUSTOMER_ID" };

        protected override string ExternalIdField => "EXTERNAL_RECEIPT_ID";

        public ImportProductionReceiptService(IWmsWorkContext unity, ReceiptAppService receiptAppService) : base(unity)
        {
            this._receiptAppService = receiptAppService;
        }

        protected override void CheckOrder(ProductionReceiptDTO item, ref List<ReceiptInfo> orders)
        {
            // Collects every stored receipt with the row's external ID and returns them through
            // the ref parameter. When none is found, the list is empty and no status check is
            // made.
            orders = this._orderInfo.Where(x => x.EXTERNAL_RECEIPT_ID == item.EXTERNAL_RECEIPT_ID).ToList();
            if (!orders.IsEmpty())
            {
                // Only receipts still in New may be replaced. A single receipt in any other status
                // stops the import of that external ID with a BusinessException.
                if (orders.Any(x => x.RECEIPT_STATUS_SC != ReceiptStatus.New))
                {
                    throw new BusinessException(("外部单号[" + item.EXTERNAL_RECEIPT_ID + "]存在非开放状态的订单").R());
                }
            }
        }

        protected override void RemoveOpenOrder()
        {
            // There is nothing to delete when no receipt exists yet or no rows remain to process.
            if (this._orderInfo.IsEmpty() || this._processDataDic.IsEmpty())
            {
                return;
            }
            var externalIds = this._processDataDic.Values.SelectMany(x => x).Select(x => x.EXTERNAL_RECEIPT_ID).Distinct().ToList();
            // Maps the incoming external IDs to stored RECEIPT_IDs. Distinct keeps one ID per
            // receipt even when several rows share an external ID.
            var orderIds = this._orderInfo.Where(x => externalIds.Contains(x.EXTERNAL_RECEIPT_ID)).Select(x => x.RECEIPT_ID).Distinct().ToList();
            var resss = this._receiptAppService.BatchDeleteReceipt(orderIds, new BatchDeleteReceiptOptions());
            // Each failed deletion is reported under its external receipt ID, which is found by
            // matching the result's DATA_ID against the loaded receipts.
            this.AddErrorResults(resss, r => this._orderInfo.FirstOrDefault(x => x.RECEIPT_ID == r.DATA_ID).EXTERNAL_RECEIPT_ID);
        }

        protected override void BuildOrders()
        {
            // Reset on each call so receipts from an earlier build are not created again, since
            // CreatOrders sends this whole list.
            _receipts = new List<ReceiptEditDTO>();
            if (this._processDataDic.IsEmpty())
            {
                return;
            }
            foreach (var item in this._processDataDic)
            {
                ReceiptEditDTO ret = new ReceiptEditDTO();
                // Header fields come from the first row of the group only. Later rows add just
                // their remark, UDF1 and detail line.
                SCM.WMS7.DTO.AutoMapper.Extend<ReceiptEditDTO, ProductionReceiptDTO>(ret, item.Value.FirstOrDefault());
                ret.RECEIPT_TYPE_SC = "ProReceipt";
                ret.RECEIPT_FROM_SC = ReceiptFromType.FromImport;
                // Joins the remark of every row in the group with commas after RemoveNull, and
                // R_UDF1 below is built the same way.
                ret.R_REMARK = string.Join(",", item.Value.Select(x => x.R_REMARK).RemoveNull());
                ret.R_UDF1 = string.Join(",", item.Value.Select(x => x.R_UDF1).RemoveNull());
                var index = 1;
                foreach (var detail in item.Value)
                {
                    ReceiptDetailEditDTO recdet = new ReceiptDetailEditDTO();
                    SCM.WMS7.DTO.AutoMapper.Extend<ReceiptDetailEditDTO, ProductionReceiptDTO>(recdet, detail);
                    recdet.LINE_ID = index++;
                    ret.ReceiptDetailList.Add(recdet);
                }
                this._receipts.Add(ret);
            }
        }

        protected override List<SCM.WMS7.DTO.Other.SyncResult> CreatOrders()
        {
            return this._receiptAppService.CreateReceiptAsPossible(this._receipts, "new");
        }

        /// <summary>
        /// The receipts already made for the imported external receipt IDs.
        /// </summary>
        protected override void LoadOrderInfo(IWmsWorkContext unity, List<string> externalIds)
        {
            // Projects only the ID, external ID and status, which are the fields CheckOrder and
            // RemoveOpenOrder read.
            this._orderInfo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>()
                .GetQueryableByQuery<receipt>(x => externalIds.Contains(x.EXTERNAL_RECEIPT_ID), false)
                .Select(x => new ReceiptInfo { RECEIPT_ID = x.RECEIPT_ID, EXTERNAL_RECEIPT_ID = x.EXTERNAL_RECEIPT_ID, RECEIPT_STATUS_SC = x.RECEIPT_STATUS_SC })
                .ToList();
        }
    }
}
