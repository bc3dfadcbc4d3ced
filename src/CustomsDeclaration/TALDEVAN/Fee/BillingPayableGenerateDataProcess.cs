/*
 * Turns a batch of receipt history lines into billing payable adjustments, one per receipt.
 * Exceute skips an empty batch, runs Init, then runs CreateBillingPayable. Init groups the lines
 * by RECEIPT_ID and loads the lookups that the Build methods read: receipts, SKUs, "ReceiptType"
 * code details and owners. Each receipt's group gets a header and a detail list, and each pair is
 * saved through BillingService. The Build methods depend on Init having filled these fields first.
 * Charges come from the text in each line's RDH_UDF5.
 */
using Quantum.Framework.Extension;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Cloud.ISvrQuery;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using System.Linq.Expressions;
using Quantum.Framework;

namespace SCM.WMS7.Service.CustomsDeclaration.TALDEVAN.Fee
{
    public partial class BillingPayableGenerateDataProcess : IDataProcessor<receipt_detail_history>
    {
        CrudRepositoryBase repo;
        IWmsWorkContext unity;
        List<receipt> receiptList;
        List<sku> skus;
        /// <summary>
        /// Keyed by RECEIPT_ID. The lists come from GroupBy, so none of them is empty, which is
        /// what lets BuildBillingPayable call list.First().
        /// </summary>
        Dictionary<string, List<receipt_detail_history>> receiptDic;
        List<sys_code_detail> codeDetails;

        CacheOwnerInfo cacheOwnerInfo;

        public BillingPayableGenerateDataProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            cacheOwnerInfo = new CacheOwnerInfo(unity);
        }

        public void Init(List<receipt_detail_history> list)
        {
            receiptDic = list.GroupBy(c => c.RECEIPT_ID)
                .Select(x => new
                {
                    Key = x.Key,
                    Val = x.ToList()
                })
                .ToDictionary(x => x.Key, y => y.Val);

            var reIds = list.Select(c => c.RECEIPT_ID).Distinct().ToList();
            // Receipt headers for every distinct receipt in the batch; BuildBillingPayable finds
            // the header by RECEIPT_ID.
            receiptList = repo.GetByIDs<receipt>(c => c.RECEIPT_ID, reIds);

            var skuIds = list.Select(c => c.SKU_ID).Distinct().ToList();
            skus = repo.GetByQuery<sku>(c => skuIds.Contains(c.SKU_ID)).ToList();

            // Only "ReceiptType" codes are loaded; they turn a receipt's RECEIPT_TYPE_SC into the
            // description stored in PAYABLE_UDF3.
            codeDetails = repo.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE == "ReceiptType");

            var ownerIds = list.Select(c => c.OWNER_ID).Distinct().ToArray();
            // Owners are cached here so that GetOwner can supply CHARGE_OBJECT_NAME while the
            // header is built.
            cacheOwnerInfo.AddOwners(ownerIds, false);
        }

        public void Exceute(List<receipt_detail_history> list)
        {
            // An empty batch returns before Init, so no queries run.
            if (list.Count == 0)
                return;

            Init(list);
            CreateBillingPayable();
        }

        /// <summary>
        /// One payable adjustment per receipt, with its lines as details, saved through the
        /// billing service.
        /// </summary>
        private void CreateBillingPayable()
        {
            var billingService = unity.Resolve<BillingService>();
            // Each value holds all lines of one receipt, so SaveBillingPayable is called once per
            // receipt.
            foreach (var lines in receiptDic.Values)
            {
                var dto = BuildBillingPayable(lines);
                dto.BillingPayableDetailList = BuildBillingPayableDetail(lines);
                billingService.SaveBillingPayable(dto);
            }
        }

        public BillingPayableAdjustDTO BuildBillingPayable(List<receipt_detail_history> list)
        {
            // The header is found through the first line's RECEIPT_ID; when the call comes from
            // CreateBillingPayable, every line in the list shares that id.
            var receipt = receiptList.FirstOrDefault(c => c.RECEIPT_ID == list.First().RECEIPT_ID);

            // PAYABLE_DATE is the latest RECEIPT_DATE among the lines. The total sums RDH_UDF5,
            // and text that does not parse counts as 0, so "12.50", "abc" and "3" give 15.50.
            BillingPayableAdjustDTO dto = new BillingPayableAdjustDTO
            {
                INVOICE_TYPE = "10",
                BILLING_BUSINESS_TYPE_SC = "Inbound",
                CONTRACT_TYPE_SC = "Owner",
                CHARGE_OBJECT_ID = receipt.OWNER_ID,
                CHARGE_OBJECT_NAME = cacheOwnerInfo.GetOwner(receipt.OWNER_ID)?.OWNER_NAME,
                STATUS = 10,
                BILLING_EXTERN_ORDER_ID = receipt.EXTERNAL_RECEIPT_ID,

                PAYABLE_DATE = list.Max(p => p.RECEIPT_DATE),
                PAYABLE_UDF3 = codeDetails.FirstOrDefault(c => c.SYS_CODE == receipt.RECEIPT_TYPE_SC)?.SYS_CODE_DESCR_CH,
                PAYABLE_UDF4 = receipt.RECEIPT_ID,
                PAYMENT_MODE = "10",

                TOTAL_RPAYABLE_CHARGE = list.Sum(x => { decimal v; return decimal.TryParse(x.RDH_UDF5, out v) ? v : 0m; })
            };

            return dto;
        }

        public List<BillingPayableDetailEditDTO> BuildBillingPayableDetail(List<receipt_detail_history> list)
        {
            List<BillingPayableDetailEditDTO> dtos = new List<BillingPayableDetailEditDTO>();

            foreach (var item in list)
            {
                decimal tout;

                // Each line's charge is its parsed RDH_UDF5, or 0 because a failed TryParse leaves
                // tout at 0, so the details add up to the header total. PAYABLE_DUDF4 is the
                // received quantity divided by the pack quantity and rounded up, with a null or
                // non-positive pack quantity treated as 1: 25 received with a pack of 10 gives
                // "3".
                BillingPayableDetailEditDTO dto = new BillingPayableDetailEditDTO
                {
                    CHARGE_TYPE_SC = "入库费装卸费",
                    IS_SYS = "Y",

                    PAYABLE_CHARGE = decimal.TryParse(item.RDH_UDF5, out tout) ? decimal.Parse(item.RDH_UDF5) : tout,
                    PAYABLE_DUDF1 = skus.FirstOrDefault(x => x.SKU_ID == item.SKU_ID && x.OWNER_ID == item.OWNER_ID)?.SKU_CLASS_ID,
                    PAYABLE_DUDF2 = item.SKU_ID,
                    PAYABLE_DUDF3 = item.SKU_NAME,
                    PAYABLE_DUDF4 = Math.Ceiling(item.RECEIVED_QTY.Value / (item.PACK_QTY == null || item.PACK_QTY <= 0 ? 1 : item.PACK_QTY.Value)).ToString(),
                    PAYABLE_DUDF5 = item.GUID,
                };

                dtos.Add(dto);
            }

            return dtos;
        }
    }
}
