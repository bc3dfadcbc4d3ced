/*
 * Turns a receipt's cached serial records into serial edit DTOs and then into serial inventory
 * details for the receipt's history rows. Call Init first to register the receipt and reset the
 * per-line map. Then call GetProcessData, which fills that map. GenerateSerialDetails reads the
 * map to emit one detail per serial number for each history row.
 */
using Quantum.FrameWorkCore.EFEx;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    public class ASNReceivingGenerateSerialDataProcess : IGenerateReceiptSerialDetailProcess
    {
        private CrudRepositoryBase repo;

        private CacheReceiptRelatedDataExtension relatedData;

        private List<receipt_detail_lot> detailLots;

        /// <summary>
        /// Serial DTOs keyed by receipt line id. GetProcessData fills it and GenerateSerialDetails
        /// reads it; it stays empty after Init until GetProcessData runs.
        /// </summary>
        private Dictionary<decimal, List<ReceiptSerialDetailEditDTO>> detailSerialNos;

        private CacheOwnerInfo cacheOwnerInfo;

        public ASNReceivingGenerateSerialDataProcess(CacheReceiptRelatedDataExtension relatedData, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo)
        {
            this.relatedData = relatedData;
            this.repo = repo;
            this.cacheOwnerInfo = cacheOwnerInfo;
        }

        public void Init(string receiptId)
        {
            // Registers the receipt with the shared related-data cache, so that later calls to
            // GetSerialDetails and OrderId refer to this receipt.
            this.relatedData.Register(receiptId);
            this.detailSerialNos = new Dictionary<decimal, List<ReceiptSerialDetailEditDTO>>();
        }

        public List<ReceiptSerialDetailEditDTO> GetProcessData()
        {
            var result = new List<ReceiptSerialDetailEditDTO>();
            var serialDetails = relatedData.GetSerialDetails();

            foreach (var s in serialDetails)
            {
                var dto = new ReceiptSerialDetailEditDTO();

                SCM.WMS7.DTO.AutoMapper.Extend(dto, s);
                dto.RECEIPT_LINE_ID = s.RECEIPT_LINE_ID;
                // The receipt id is taken from the cache's order id, not from the mapped record.
                dto.RECEIPT_ID = relatedData.OrderId;

                CommonMethod.ClearInDtoUserInfo(dto);

                result.Add(dto);
            }

            this.detailSerialNos = result.GroupBy(g => g.RECEIPT_LINE_ID).ToDictionary(t => t.Key ?? 0, v => v.ToList());

            return result;
        }

        public List<SerialDetail> GenerateSerialDetails(List<receipt_detail_history> rdhs)
        {
            var result = new List<SerialDetail>();
            foreach (var rdh in rdhs)
            {
                // History rows whose line has no serials add nothing.
                if (this.detailSerialNos.TryGetValue(rdh.RECEIPT_LINE_ID, out var receiptSerialDetails))
                    result.AddRange(this.GenerateDetails(rdh, receiptSerialDetails));
            }
            return result;
        }

        private List<SerialDetail> GenerateDetails(receipt_detail_history rdh, List<ReceiptSerialDetailEditDTO> receiptSerialDetails)
        {
            var result = new List<SerialDetail>();
            // A SKU missing from the owner cache leaves SKU_NAME null instead of failing.
            var sku = this.cacheOwnerInfo.GetSku(rdh.OWNER_ID, rdh.SKU_ID);
            foreach (var sn in receiptSerialDetails)
            {
                var sd = AutoMapperTool.Map<receipt_detail_history, SerialDetail>(rdh);
                sd.SERIAL_NO = sn.SERIAL_NO;
                sd.REFERENCE_GUID = rdh.GUID;
                sd.OWNER_ID = rdh.OWNER_ID;
                sd.SKU_ID = rdh.SKU_ID;
                sd.SKU_NAME = sku?.SKU_NAME;
                sd.LOT = AutoMapperTool.Map<receipt_detail_history, LotAttributeDTO>(rdh);
                // The inventory key pairs the history row's lot, location and LPN with the
                // serial's own case id.
                sd.INV = new InvKeyDTO(rdh.LOT, rdh.LOC, rdh.LPN_ID, sn.CASE_ID);
                sd.INV.KEY_LOT = rdh.KEY_LOT;
                // Each serial counts as one unit, so a row with three serials yields three details
                // of quantity 1.
                sd.PACK_QTY = 1;

                result.Add(sd);
            }

            return result;
        }
    }
}
