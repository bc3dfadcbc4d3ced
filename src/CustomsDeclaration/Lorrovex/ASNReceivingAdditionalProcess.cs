/*
 * Handles a batch of received detail history rows for one receipt. Init stores the receive type,
 * LPN, the two receipt caches and the serial source, and must run before Exceute. Exceute keeps
 * the rows in rdhList and then runs four steps: serial receiving, marking every cached equipment
 * detail as registered for receiving, building case print rows, and the case repeat check.
 * GetPrintData returns the list that Exceute built. The private helpers keep only serial rows
 * whose SKU and owner have serial control, and map a serial row onto the history row it belongs
 * to.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Print.ASN;
using SCM.WMS7.DTO.Printer;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.UDF;
using SCM.WMS7.Service.Services.Receive;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    public partial class ASNReceivingAdditionalProcess : IDataProcessor<receipt_detail_history>
    {
        /// <summary>
        /// Supplies the equipment details whose status Exceute overwrites.
        /// </summary>
        private CacheReceiptRelatedDataExtension cacheRelatedData;
        /// <summary>
        /// Supplies the receipt details whose SKU and owner IDs bound the sku_rule query in
        /// FilterSerialDetail.
        /// </summary>
        private CacheReceiptRelatedData RelatedData;

        /// <summary>
        /// Set by Exceute before any other step, because SetPrintData and ToSerialDetail read it.
        /// </summary>
        public List<receipt_detail_history> rdhList;
        /// <summary>
        /// Null until Exceute runs with receive type "case".
        /// </summary>
        private List<ReceiptDetailEditDTO> printCaseData;

        private string receiveType;
        private string lpnId;
        private IWorkContext _unity;
        private CrudRepositoryBase repo;

        private string SerialFrom;

        public void Init(string _receiveType, string _lpnId, CacheReceiptRelatedDataExtension _cacheRelatedData, CacheReceiptRelatedData RelatedData, string serialFrom)
        {
            receiveType = _receiveType;
            lpnId = _lpnId;
            cacheRelatedData = _cacheRelatedData;
            this.RelatedData = RelatedData;
            this.SerialFrom = serialFrom;
        }

        public void Exceute(List<receipt_detail_history> data)
        {
            // Assigned first because the later steps read rdhList.
            rdhList = data;
            SerialReceiving();
            UpdateEquipmentDetailStatus();
            SetPrintData();

            CheckCaseRepeat();
        }

        /// <summary>
        /// 筛选启用序列号管理的货品的序列号明细
        /// </summary>
        private List<receipt_serial_detail> FilterSerialDetail(List<receipt_serial_detail> serialDetail)
        {
            var needReceiveSerial = new List<receipt_serial_detail>();
            if (StringHelper.IsEmpty(serialDetail))
            {
                return serialDetail;
            }
            var skuIds = RelatedData.GetDetails().Select(x => x.SKU_ID).Distinct().ToList();
            var ownerIds = RelatedData.GetDetails().Select(x => x.OWNER_ID).Distinct().ToList();
            var skuRules = repo.GetByQuery<sku_rule>(x => skuIds.Contains(x.SKU_ID) && ownerIds.Contains(x.OWNER_ID));
            serialDetail.ForEach(item =>
            {
                // A serial row is kept only when a rule for its own SKU and owner has IS_SERIAL
                // "Y". Repeated rows are each kept.
                if (skuRules.Any(x => x.SKU_ID == item.SKU_ID && x.OWNER_ID == item.OWNER_ID && x.IS_SERIAL == "Y"))
                {
                    needReceiveSerial.Add(item);
                }       
            });
            return needReceiveSerial;
        }

        private void UpdateEquipmentDetailStatus()
        {
            cacheRelatedData.GetEquipmentDetails().ForEach(c =>
            {
                c.EQIPMENT_STATUS = "30";//收货登记
            });
        }

        /// <summary>
        /// 获取打印数据，打印箱码明细。
        /// </summary>
        private void SetPrintData()
        {
            // For any other receive type, printCaseData is left as it was.
            if (receiveType == "case")
            {
                // One print row per history row, all carrying the LPN given to Init.
                printCaseData = rdhList.Select(c => new ReceiptDetailEditDTO()
                {
                    LPN_ID = lpnId,
                    SKU_ID=c.SKU_ID,
                    RECEIVED_QTY=c.RECEIVED_QTY,
                }).ToList();
            }
        }

        public List<ReceiptDetailEditDTO> GetPrintData()
        {
            return printCaseData;
        }

        /// <summary>
        /// 转入对象
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private SerialDetail ToSerialDetail(receipt_serial_detail s)
        {
            SerialDetail result = new SerialDetail();
            SCM.WMS7.DTO.AutoMapper.Extend(result, s, null, false, null, Array.Empty<string>());
            // The first history row with the same SKU, LPN and case wins. A null rdhList or no
            // match leaves c null.
            var c = rdhList?.FirstOrDefault(f => f.SKU_ID == s.SKU_ID && f.LPN_ID == s.LPN_ID && f.CASE_ID == s.CASE_ID);
            // REFERENCE_GUID is null when no history row matches.
            result.REFERENCE_GUID = c?.GUID;
            result.OWNER_ID = s.OWNER_ID;
            result.SKU_ID = s.SKU_ID;
            result.SKU_NAME = s.SKU_NAME;
            // LOT is always a fresh object, filled with lot attributes only when a history row
            // matched. INV is built only in that case.
            result.LOT = new LotAttributeDTO();
            if (c != null)
            {
                SCM.WMS7.DTO.AutoMapper.Extend(result.LOT, c, null, false, null, Array.Empty<string>());
                result.INV = new InvKeyDTO(c.LOT, c.LOC, c.LPN_ID, c.CASE_ID);
                result.INV.KEY_LOT = c.KEY_LOT;
            }
            result.SERIAL_FROM = this.SerialFrom;
            // A null pack quantity becomes 0.
            result.PACK_QTY = s.PACK_QTY ?? 0;
            return result;
        }
    }
}
