/*
 * Turns assembly serial numbers into receipt serial-detail DTOs, then into serial records for
 * received history rows. GetProcessData groups serials by SKU and LOT_ATTR09 and attaches each
 * group to the lot line with the same key. It also stores the results per receipt line in
 * detailSerialNos. GenerateSerialDetails reads that map, so it must run after GetProcessData.
 * Otherwise the map is still the empty one from Init, and every history row yields nothing.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.CustomsDeclaration.AlreLia;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public class AssemblyGenerateReceiptDetailSerialProcess : IGenerateReceiptSerialDetailProcess
    {
        private CrudRepositoryBase repo;
        private List<AssemblyGenerateReceiptDetail> assemblyDetails;
        private CacheReceiptRelatedData relatedData;
        private List<receipt_detail_lot> detailLots;
        /// <summary>
        /// Serial DTOs keyed by receipt line id; rebuilt by every GetProcessData call.
        /// </summary>
        private Dictionary<decimal, List<ReceiptSerialDetailEditDTO>> detailSerialNos;

        private CacheOwnerInfo cacheOwnerInfo;
        public AssemblyGenerateReceiptDetailSerialProcess(CacheReceiptRelatedData relatedData, CrudRepositoryBase repo,CacheOwnerInfo cacheOwnerInfo)
        {
            this.relatedData = relatedData;
            this.repo = repo;
            this.cacheOwnerInfo = cacheOwnerInfo;
        }

        public void Init(string receiptId, List<AssemblyGenerateReceiptDetail> assemblyDetails, List<receipt_detail_lot> detailLots)
        {
            relatedData.Register(receiptId);
            this.assemblyDetails = assemblyDetails;
            this.detailLots = detailLots;
            detailSerialNos = new Dictionary<decimal, List<ReceiptSerialDetailEditDTO>>();
        }

        public List<ReceiptSerialDetailEditDTO> GetProcessData()
        {
            List<ReceiptSerialDetailEditDTO> serialDetails = new List<ReceiptSerialDetailEditDTO>();
            // An empty input returns an empty list and leaves detailSerialNos empty.
            if (assemblyDetails.IsEmpty()) { return serialDetails; }
            // For example, three serials of one SKU with the same LOT_ATTR09 form one group and
            // land on a single lot line.
            var serials = assemblyDetails
                .SelectMany(s => s.AssemblySerialDetails)
                .ToList()
                .GroupBy(g =>new { g.SKU_ID, g.LOT_ATTR09 });
            foreach(var serial in serials)
            {
                // If several lots share the SKU and attribute, the first match wins; if none
                // matches, the whole call throws.
                var detailLot= detailLots.FirstOrDefault(f => f.SKU_ID == serial.Key.SKU_ID && f.LOT_ATTR09 == serial.Key.LOT_ATTR09);
                if(detailLot == null)
                {
                    throw new BusinessException($"序列号批次属性09{serial.Key}不存在");
                }
                foreach (var s in serial)
                {
                    var serialDetail = new ReceiptSerialDetailEditDTO();
                    serialDetail.Extend(s);
                    serialDetail.Extend(detailLot);
                    // Line and receipt ids are set explicitly after both Extend calls, so they
                    // come from the matched lot and the registered receipt.
                    serialDetail.RECEIPT_LINE_ID = detailLot.LINE_ID;
                    serialDetail.RECEIPT_ID = relatedData.OrderId;
                    serialDetail.ClearInDtoUserInfo();
                    serialDetails.Add(serialDetail);
                }
            }
            // A null line id becomes key 0; grouping first means no duplicate keys reach
            // ToDictionary.
            detailSerialNos = serialDetails.GroupBy(g => g.RECEIPT_LINE_ID).ToDictionary(t => t.Key.GetValueOrDefault(), v => v.ToList());
            return serialDetails;
        }

        public List<SerialDetail> GenerateSerialDetails(List<receipt_detail_history> rdhs)
        {
            List<SerialDetail> serialDetails = new List<SerialDetail>();
            foreach (var rdh in rdhs)
            {
                // History rows whose line has no serials contribute no records.
                if (detailSerialNos.TryGetValue(rdh.RECEIPT_LINE_ID, out List<ReceiptSerialDetailEditDTO> receiptSerialDetails))
                {
                    serialDetails.AddRange(GenerateDetails(rdh, receiptSerialDetails));
                }
            }
            return serialDetails;
        }

        private List<SerialDetail> GenerateDetails(receipt_detail_history rdh, List<ReceiptSerialDetailEditDTO> receiptSerialDetails)
        {
            List<SerialDetail> serialDetails = new List<SerialDetail>();
            // The SKU is looked up once per history row; when it is not found, SKU_NAME stays
            // null.
            var sku = cacheOwnerInfo.GetSku(rdh.OWNER_ID, rdh.SKU_ID,false);
            foreach(var receiptSerialDetail in receiptSerialDetails)
            {
                // Each serial becomes its own record with pack quantity 1. For example, three
                // serials on one history row give three records that all point to that row's GUID.
                // The lot, location and LPN come from the history row, and the case comes from the
                // serial.
                var serialDetail = rdh.Map<receipt_detail_history,SerialDetail>();
                serialDetail.SERIAL_NO = receiptSerialDetail.SERIAL_NO;
                serialDetail.REFERENCE_GUID = rdh.GUID;
                serialDetail.OWNER_ID = rdh.OWNER_ID;
                serialDetail.SKU_ID = rdh.SKU_ID;
                serialDetail.SKU_NAME = sku?.SKU_NAME;
                serialDetail.LOT = rdh.Map<receipt_detail_history,LotAttributeDTO>();
                serialDetail.INV = new InvKeyDTO(rdh.LOT,rdh.LOC,rdh.LPN_ID,receiptSerialDetail.CASE_ID);
                serialDetail.INV.KEY_LOT = rdh.KEY_LOT;
                serialDetail.PACK_QTY = 1;
                serialDetails.Add(serialDetail);
            }
            return serialDetails;
        }
    }
}
