/*
 * Runs the follow-up steps for a batch of received detail history rows. Init stores the receive
 * type, LPN, two receipt caches and the serial source, and must be called before Exceute, because
 * every step reads those fields. Exceute keeps the rows in rdhList and then, in order, registers
 * new serial numbers for serial-tracked owner and SKU pairs through SerialServiceNew, sets cached
 * equipment details to status "30", builds print rows for case receiving and rejects case ids
 * already received on the same receipt line. GetPrintData hands the print rows back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Excel.In;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.CallBackInfo;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.DTO.Message;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Processor.Duty;
using System.Linq.Expressions;
using System.Net.Http;
using AutoMapper;
using SCM.WMS7.DTO.Apiprocess;
using System.Xml.Serialization;
using Model.BaseModel.IData;
using SCM.WMS7.Model.BaseModel;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.Model;
using SCM.WMS7.Common.MQ;
using SCM.WMS7.Service.Common.Processor.LocSuggestion;
using SCM.WMS7.Service.Common.Cache.AutoDataSource;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Common;
using SCM.WMS7.DTO.Other.Mobile;
using SCM.WMS7.DTO.Excel;
using Quantum.FrameWorkCore.EFEx.Extensions;
using SCM.WMS7.Service.Common.Processor.WorkTask;
using Microsoft.AspNetCore.Http;
using static Dapper.SqlMapper;

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    public class ASNReceivingAdditionalProcess: IDataProcessor<receipt_detail_history>
    {
        /// <summary>
        /// Supplies the equipment details, while RelatedData supplies the serial details and
        /// receipt details.
        /// </summary>
        private CacheReceiptRelatedDataExtension cacheRelatedData;
        private Quantum.Framework.IWorkContext _unity;
        private CrudRepositoryBase repo;
        private string receiveType;
        private string lpnId;
        private string SerialFrom;
        private List<ReceiptDetailEditDTO> printCaseData;
        public ASNReceivingAdditionalProcess(Quantum.Framework.IWorkContext unity)
        {
            _unity = unity;
            repo = _unity.Resolve<CrudRepositoryBase>();
        }

        private CacheReceiptRelatedData RelatedData;
        /// <summary>
        /// Set by Exceute; serial matching, print rows and the duplicate-case check all read it.
        /// </summary>
        public List<receipt_detail_history> rdhList;

        public void Init(string _receiveType,string _lpnId,CacheReceiptRelatedDataExtension _cacheRelatedData, CacheReceiptRelatedData RelatedData,string serialFrom)
        {
            receiveType = _receiveType;
            lpnId = _lpnId;
            cacheRelatedData = _cacheRelatedData;
            this.RelatedData = RelatedData;
            SerialFrom = serialFrom;
        }

        public void Exceute(List<receipt_detail_history> data)
        {
            // Must be assigned first, since every later step reads rdhList.
            rdhList = data;

            SerialReceiving();

            UpdateEquipmentDetailStatus();

            SetPrintData();

            // Runs after the other steps, so their in-memory changes are already made when it
            // throws.
            CheckCaseRepeat();

        }

        /// <summary>
        /// 检查箱码重复收货
        /// </summary>
        private void CheckCaseRepeat()
        {
            var group = rdhList.Where(c => !CommonMethod.CheckIsNull(c.CASE_ID)).GroupBy(g => new { g.RECEIPT_ID, g.RECEIPT_LINE_ID });
            foreach (var g in group)
            {
                var caseIds = g.Select(s => s.CASE_ID).ToList();
                // Any stored match means one of these cases was already received on that line.
                var repeatList = repo.GetQueryableByQuery<receipt_detail_history>(q => q.RECEIPT_ID == g.Key.RECEIPT_ID && q.RECEIPT_LINE_ID == g.Key.RECEIPT_LINE_ID && caseIds.Contains(q.CASE_ID)).Count();
                if (repeatList > 0)
                {
                    // Runs the same query again, only to list the distinct clashing case ids in
                    // the message.
                    var repeatCaseId = string.Join(",", repo.GetQueryableByQuery<receipt_detail_history>(q => q.RECEIPT_ID == g.Key.RECEIPT_ID && q.RECEIPT_LINE_ID == g.Key.RECEIPT_LINE_ID && caseIds.Contains(q.CASE_ID)).Select(s => s.CASE_ID).Distinct().ToArray());
                    throw new Exception("箱号:"+repeatCaseId+"重复收货,请检查");
                }
            }
        }


        /// <summary>
        /// 序列号操作
        /// </summary>
        public void SerialReceiving()
        {
            // Only serial details still in New status are registered.
            var serialDetails = RelatedData.GetRSDs().Where(n => n.SERIAL_STATUS == ReceiptSerialStatus.New).ToList();
            //货主 商品 是否需要序列号
           var filterSerialDetail= FilterSerialDetail(serialDetails);

            // Nothing is sent to the serial service when no serial-tracked details remain.
            if (StringHelper.IsEmpty(filterSerialDetail))
                return;

            SerialServiceNew serialService = _unity.Resolve<SerialServiceNew>();
            var serials = filterSerialDetail.Select(s =>
             {
                 SerialDetail sd = new SerialDetail();
                 sd.Extend<SerialDetail, receipt_serial_detail>(s);

                 // The first row with the same SKU, LPN and case id wins. With no match,
                 // REFERENCE_GUID is null, LOT stays empty and INV is left unset.
                 var detail = rdhList?.FirstOrDefault(f => f.SKU_ID == s.SKU_ID && f.LPN_ID == s.LPN_ID && f.CASE_ID == s.CASE_ID);
                 sd.REFERENCE_GUID = detail?.GUID;
                 sd.OWNER_ID = s.OWNER_ID;
                 sd.SKU_ID = s.SKU_ID;
                 sd.SKU_NAME = s.SKU_NAME;
                 sd.LOT = new LotAttributeDTO();
                 if (detail != null)
                 {
                     detail.Extend<receipt_detail_history, LotAttributeDTO>(sd.LOT);
                     sd.INV = new InvKeyDTO(detail.LOT, detail.LOC, detail.LPN_ID, detail.CASE_ID) { KEY_LOT = detail.KEY_LOT };
                 }


                 sd.SERIAL_FROM = SerialFrom;
                 // A missing pack quantity becomes 0.
                 sd.PACK_QTY = s.PACK_QTY.GetValueOrDefault();
                 return sd;
             }).ToList();

            // The data has to be set before Receiving runs on it.
            serialService.SetProcessData(serials);
            serialService.Receiving();
        }


        /// <summary>
        /// 过滤货主不需要序列号的数据
        /// </summary>
        /// <param name="serialDetail"></param>
        /// <returns></returns>
        private List<receipt_serial_detail> FilterSerialDetail(List<receipt_serial_detail> serialDetail)
        {
            List<receipt_serial_detail> result = new List<receipt_serial_detail>();

            // An empty input is returned as it is, not as the new result list.
            if (StringHelper.IsEmpty(serialDetail))
                return serialDetail;

            // The SKU and owner lists come from the receipt details, not the serial details, so a
            // serial detail whose pair is absent there finds no rule and is dropped.
            var skuIds = RelatedData.GetDetails().Select(x => x.SKU_ID).Distinct().ToList();
            var ownerIds = RelatedData.GetDetails().Select(x => x.OWNER_ID).Distinct().ToList();

            // One query loads rules for every SKU and owner combination. With owners O1, O2 and
            // SKUs S1, S2, it covers all four pairs.
            var skuRules = repo.GetByQuery<sku_rule>(x => skuIds.Contains(x.SKU_ID) && ownerIds.Contains(x.OWNER_ID));


            serialDetail.ForEach(item =>
            {
                // Each item needs a rule for its exact owner and SKU pair with IS_SERIAL "Y". With
                // the rules above, (O1, S2) is kept only if the O1/S2 rule is "Y".
                if (skuRules.Any(x => x.SKU_ID == item.SKU_ID && x.OWNER_ID == item.OWNER_ID && x.IS_SERIAL == "Y"))
                {
                    result.Add(item);
                }
            });

            return result;
        }


        /// <summary>
        /// 更新设备收货明细状态
        /// </summary>
        private void UpdateEquipmentDetailStatus()
        {
            // Every cached equipment detail gets the same status; this only changes the cached
            // objects.
            cacheRelatedData.GetEquipmentDetails().ForEach(c =>
            {
                c.EQIPMENT_STATUS = "30";
            });
        }

        /// <summary>
        /// 设置返回前端打印数据
        /// </summary>
        private void SetPrintData()
        {

            // Only "case" receiving builds print rows; for other types printCaseData keeps
            // whatever value it had.
            if (receiveType == "case")
            {

                // Every print row uses the LPN passed to Init rather than the row's own LPN_ID.
                printCaseData = rdhList.Select(c =>
                {
                    return new ReceiptDetailEditDTO()
                    {
                        LPN_ID = lpnId,
                        SKU_ID = c.SKU_ID,
                        RECEIVED_QTY = c.RECEIVED_QTY
                    };
                }).ToList();
            }
        }

        /// <summary>
        /// Returns null if SetPrintData has not built rows, for example for any receive type other
        /// than "case".
        /// </summary>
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
            var c = rdhList?.FirstOrDefault(f => f.SKU_ID == s.SKU_ID && f.LPN_ID == s.LPN_ID && f.CASE_ID == s.CASE_ID);
            result.REFERENCE_GUID = c?.GUID;
            result.OWNER_ID = s.OWNER_ID;
            result.SKU_ID = s.SKU_ID;
            result.SKU_NAME = s.SKU_NAME;
            result.LOT = new LotAttributeDTO();
            if (c != null)
            {
                SCM.WMS7.DTO.AutoMapper.Extend(c, result.LOT, null, false, null, Array.Empty<string>());
                result.INV = new InvKeyDTO(c.LOT, c.LOC, c.LPN_ID, c.CASE_ID);
                result.INV.KEY_LOT = c.KEY_LOT;
            }
            result.SERIAL_FROM = this.SerialFrom;
            result.PACK_QTY = s.PACK_QTY ?? 0;
            return result;
        }
    }
}
