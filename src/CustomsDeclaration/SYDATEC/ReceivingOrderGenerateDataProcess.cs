/*
 * Builds receipt_detail_history DTOs for a whole receipt by grouping its detail lines and handing
 * each group to the per-SKU generator, then renumbers their cases per LOT_ATTR01. Init must
 * register the receipt first. GetProcessData then validates the order, groups lines by SKU, LPN
 * and LOT_ATTR01, and calls skuGenerateDataProcess once per group. The shared relatedData cache is
 * pointed at one detail line at a time through RegisterDetail to read that line's lot, and it is
 * set back to null afterwards. Each generated row is stamped in RDH_UDF4 with its group's first
 * line id so later steps can regroup them.
 */
using Autofac;
using AutoMapper;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService.ContractEnumBase;
using SCM.Contract.WMS7.IService.ContractServiceBase;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Validation;
using SCM.WMS7.Service.Common.Processor.Validation.Standard;
using SCM.WMS7.Service.Common.Processor.Validation.Standard.Receipt;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    public class ReceivingOrderGenerateDataProcess : IGenerateReceiptDetailHistoryProcess
    {
        ReceivingGenerateDataProcess skuGenerateDataProcess;
        CacheReceiptRelatedData relatedData;
        CacheOwnerInfo ownerInfo;
        ReceiptExistsValidation validation;
        bool isSplitCase;
        bool isGenInnerPack;
        /// <summary>
        /// Next free case serial per LOT_ATTR01 value; it is reset at the start of each
        /// GetProcessData call, so numbering restarts at 1.
        /// </summary>
        Dictionary<string, int> lotSerials;

        public ReceivingOrderGenerateDataProcess(
            ReceivingGenerateDataProcess skuGenerateDataProcess,
            CacheReceiptRelatedData relatedData,
            CacheOwnerInfo ownerInfo,
            ReceiptExistsValidation validation
            )
        {
            this.skuGenerateDataProcess = skuGenerateDataProcess;
            this.relatedData = relatedData;
            this.ownerInfo = ownerInfo;
            this.validation = validation;
        }

        public void Init(string receiptId, bool isSplitCase, bool isGenInnerPack)
        {
            this.isSplitCase = isSplitCase;
            this.isGenInnerPack = isGenInnerPack;
            relatedData.Register(receiptId); 
        }

        public List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            Validate();
            lotSerials = new Dictionary<string, int>();

            var totalRDHs= new List<ReceiptDetailHistoryEditDTO>();
            foreach (var g in GetReceivingGroups())
            {
                // The group's first line supplies the SKU, LPN and line id for the whole group.
                var d = g.Keys.First();
                var rdhLineKeys = d.LINE_ID.ToString();
                // The generator receives the summed EXPECTED_QTY of every line in the group.
                skuGenerateDataProcess.Init(relatedData.OrderId, d.SKU_ID, d.LPN_ID, isSplitCase, isGenInnerPack, g.Sum(n => n.Value));
                var rdhs = skuGenerateDataProcess.GenerateProcessData(g);
                relatedData.ResetSku();
                // Pointing the cache back at the first line is needed to read the LOT_ATTR01 that
                // formed this group.
                relatedData.RegisterDetail(d.LINE_ID); 
                SetCaseId(rdhs, relatedData.GetDetailLot().LOT_ATTR01); 
                foreach (var rdh in rdhs)
                    rdh.RDH_UDF4 = rdhLineKeys;

                totalRDHs.AddRange(rdhs);
            }
            relatedData.RegisterDetail(null);
            return totalRDHs;
        }

        private List<Dictionary<receipt_detail, decimal>> GetReceivingGroups()
        {
            var details = relatedData.GetDetails();
            // The owner comes from the first line, with SKU_OWNER_ID preferred; Validate has
            // already rejected an empty detail list, so First finds a line.
            var ownerId = details.First().SKU_OWNER_ID ?? details.First().OWNER_ID; 

            var uniqueSkus = details.Select(n => n.SKU_ID).Distinct().ToArray(); //去重复sku进行批量查询sku主档
            // One batched SKU lookup fills the cache that CheckSkuExist then reads per line.
            ownerInfo.CacheOutboundSkuInfos(ownerId, uniqueSkus);

            // The key selector has side effects: it checks the SKU and points the cache at each
            // line to read its lot's LOT_ATTR01, and ToList forces it to run for every line. Lines
            // with equal SKU, LPN and LOT_ATTR01 share a group, and null and empty LPNs both map
            // to DataNull.TheNull.
            var groups = details
                .GroupBy(n => 
                {
                    CheckSkuExist(ownerId, n.SKU_ID);
                    relatedData.RegisterDetail(n.LINE_ID); 
                    return new { n.SKU_ID, LPN_ID = string.IsNullOrEmpty(n.LPN_ID) ? DataNull.TheNull : n.LPN_ID, RDH_DUDF1 = relatedData.GetDetailLot().LOT_ATTR01 };
                })
                .Select(n => n.ToDictionary(a => a, b => b.EXPECTED_QTY.Value))
                .ToList();
            relatedData.RegisterDetail(null);
            return groups;
        }

        private void CheckSkuExist(string ownerId, string skuId)
        {
            if (ownerInfo.GetSku(ownerId, skuId, false) == null)
                throw new BusinessException(string.Format(C.R("该物料[{0}]不存在"), skuId));
        }

        /// <summary>
        /// Order matters: CheckHasReceivingDetails must pass before GetReceivingGroups calls First
        /// on the details.
        /// </summary>
        private void Validate()
        {
            validation.Valid(null);
            CheckReceiptOpen();
            CheckHasReceivingDetails();
            CheckLotAttr01Empty();
        }

        private void CheckReceiptOpen()
        {
            if (relatedData.GetOrder().RECEIPT_STATUS_SC != ReceiptStatus.New)
                throw new BusinessException(string.Format(C.R("入库单[{0}]不是开放状态"), relatedData.OrderId));
        }

        private void CheckHasReceivingDetails()
        {
            if (relatedData.GetDetails().Count == 0)
                throw new BusinessException(string.Format(C.R("入库单[{0}]没有任何入库明细"), relatedData.OrderId));
        }

        private void CheckLotAttr01Empty()
        {
            // Collects every line missing LOT_ATTR01 so one message lists them all, joined with
            // commas.
            var noLotAttr01LineIds = relatedData.GetDetailLots().Where(n => string.IsNullOrEmpty(n.LOT_ATTR01)).Select(n => n.LINE_ID).ToArray();
            if (noLotAttr01LineIds.Length > 0)
                throw new BusinessException(string.Format(C.R("入库单[{0}]明细行[{1}]批次属性01为空"), relatedData.OrderId, noLotAttr01LineIds.Plain(",")));
        }

        private void SetCaseId(List<ReceiptDetailHistoryEditDTO> rdhs, string lotAttr01)
        { 
            // Existing case groups are sorted by quantity, largest first, so the fullest case gets
            // the lowest serial.
            var inventData = rdhs.GroupBy(n => n.CASE_ID).OrderByDescending(n => n.Sum(m => m.RECEIVED_QTY)).Select(n => n.ToArray()).ToList();
            int total = inventData.Count;

            var currSerialNum = CalcCurrSerialNum(lotAttr01, total);
            CheckMaxCaseQty(currSerialNum, total, lotAttr01);

            string[] caseSerials = new string[total];
            for (int i = 0; i < caseSerials.Length; i++)
                caseSerials[i] = (i + currSerialNum).ToString().PadLeft(4, '0');

            for (int i = 0; i < total; i++)
            {
                // Example: LOT_ATTR01 "A" with three cases gives A0001, A0002 and A0003; a later
                // group with the same LOT_ATTR01 and two cases continues with A0004 and A0005.
                string newCaseId = lotAttr01 + caseSerials[i].ToString().PadLeft(4, '0');
                foreach (var rdh in inventData[i])
                {
                    rdh.CASE_ID = newCaseId;
                }
            }
        }

        /// <summary>
        /// Returns the first serial for this batch and advances the counter by caseQty; an unseen
        /// LOT_ATTR01 starts at 1.
        /// </summary>
        private int CalcCurrSerialNum(string lotAttr01, int caseQty)
        {
            if (!lotSerials.ContainsKey(lotAttr01))
                lotSerials.Add(lotAttr01, 1);

            var currSerialNum = lotSerials[lotAttr01];
            lotSerials[lotAttr01] += caseQty;

            return currSerialNum;
        }

        private void CheckMaxCaseQty(int currSerialNum, int caseQty, string lotAttr01)
        {
            // Example: starting at serial 9990 with 10 cases gives 10000, which throws.
            if (currSerialNum + caseQty > 9999)
                throw new BusinessException(string.Format(C.R("入库单[{0}]批次属性01[{1}]超过9999箱,无法生成4位流水号"), relatedData.OrderId, lotAttr01));
        }
    }
}
