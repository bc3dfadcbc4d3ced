/*
 * Turns the LPN rows of a receipt into receiving history DTOs, one per row. Init must run first:
 * it stores the LPN rows and line IDs and registers the receipt with the cached related data,
 * filtered to those lines. GetProcessData then fetches the cached details for the line IDs and
 * keeps only the lines the LPN rows refer to. GenerateHistory merges each LPN row with its detail
 * line into one DTO.
 */
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common.Processor.Validation.Standard.Receipt;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.NextNumGen;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using SCM.WMS7.DTO.Warehouse;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.InventoryMgmt;
using SCM.WMS7.Service.InventoryMgmt.InvLotManage.RuleTool;
using SCM.WMS7.DTO.InventoryMgmt.InvMove.RuleTool.OutBound;
using SCM.WMS7.DTO.Customization.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.LF
{
    public class ReceivingGenerateDataProcess : DefaultReceivingGenerateDataProcess
    {
        public ReceivingGenerateDataProcess(IWmsWorkContext unity, SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor processor, SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData) : base(unity, processor, relatedData)
        {
        }

        ReceivingProcessor processor;

        protected CacheReceiptRelatedData relatedData;

        ISkuPackService packInfo;


        ReceiptExistsValidation validation;

        CrudRepositoryBase repo;

        string lpnId;

        /// <summary>
        /// Line IDs passed to Init. This is the same list that the registration filter in Init
        /// checks, and GetProcessData uses it to fetch details.
        /// </summary>
        List<decimal> lindIDs;

        //收货总数
        protected decimal receivedQty = 0;

        List<ReceiptDetailHistoryEditDTO> allRdhs;

        List<receipt_detail_lpn> _lpns;


        SerialNumberProcess serialNumberProcess;

        UnitOfWorkWrap<scmwmsContext> unitOfWork;



        /// <summary>
        /// 初始化方法
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lpns"></param>
        public virtual void Init(string receiptId, List<decimal> LindIDs, string skuId, string lpnId, List<receipt_detail_lpn> lpns)
        {
            this.lpnId = lpnId;
            // These LPN rows drive GetProcessData: they choose which detail lines are kept, and
            // each row yields one history DTO.
            this._lpns = lpns;
            this.lindIDs = LindIDs;
            var refuseStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
            // Only detail rows whose LINE_ID is in LindIDs pass this filter, so an empty list
            // makes the filter reject every detail.
            relatedData
                .Register(receiptId,
                d => LindIDs.Contains(d.LINE_ID)
                );
        }

        public override List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            var lineIds = _lpns.Select(d => d.RECEIPT_LINE_ID).Distinct().ToList();
            var details = relatedData.GetDetails(lindIDs).FindAll(d => lineIds.Contains(d.LINE_ID));
            return GenerateHistory(details);
        }

        /// <summary>
        /// Every LPN row's RECEIPT_LINE_ID must match a detail in detailList. For an unmatched row
        /// ss is null, and building the DTO throws NullReferenceException. Detail lines that have
        /// no LPN row produce no DTO.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenerateHistory(List<SCM.WMS7.Model.Models.receipt_detail> detailList)
        {
            List<ReceiptDetailHistoryEditDTO> data = new List<ReceiptDetailHistoryEditDTO>();
            _lpns.ForEach(lpn =>
            {
                var ss = detailList
                .FirstOrDefault(d => d.LINE_ID == lpn.RECEIPT_LINE_ID);
                ReceiptDetailHistoryEditDTO dto = new ReceiptDetailHistoryEditDTO()
                {
                    RECEIPT_ID = ss.RECEIPT_ID,
                    RECEIPT_LINE_ID = ss.LINE_ID,
                    RDL_LINE_ID = lpn.LINE_ID,
                    OWNER_ID = ss.OWNER_ID,
                    SKU_ID = ss.SKU_ID,
                    SKU_NAME = ss.SKU_NAME,
                    LOT = "",
                    LPN_ID = lpn.LPN_ID,
                    CASE_ID = lpn.CASE_ID,
                    KEY_LOT = "",
                    EXPECTED_QTY = lpn.PALLETIZED_QTY.GetValueOrDefault(),
                    RECEIVED_QTY = lpn.PALLETIZED_QTY.GetValueOrDefault(),//收货数量
                    PACK_ID = lpn.PACK_ID,
                    UOM_ID = lpn.UOM_ID,
                    EA_UOM_ID = lpn.EA_UOM_ID,
                    PACK_QTY = lpn.PACK_QTY,
                    LENGTH = ss.LENGTH,
                    WIDTH = ss.WIDTH,
                    HEIGHT = ss.HEIGHT,
                    VOLUME = ss.VOLUME,
                    GROSS_WGT = ss.GROSS_WGT,
                    NET_WGT = ss.NET_WGT,
                    UNIT_PRICE = ss.UNIT_PRICE,
                    LOT_ATTR01 = lpn.LOT_ATTR01,
                    LOT_ATTR02 = lpn.LOT_ATTR02,
                    LOT_ATTR03 = lpn.LOT_ATTR03,
                    LOT_ATTR04 = lpn.LOT_ATTR04,
                    LOT_ATTR05 = lpn.LOT_ATTR05,
                    LOT_ATTR06 = lpn.LOT_ATTR06,
                    LOT_ATTR07 = lpn.LOT_ATTR07,
                    LOT_ATTR08 = lpn.LOT_ATTR08,
                    LOT_ATTR09 = lpn.LOT_ATTR09,
                    LOT_ATTR10 = lpn.LOT_ATTR10,
                    LOT_ATTR11 = lpn.LOT_ATTR11,
                    LOT_ATTR12 = lpn.LOT_ATTR12,
                    LOT_ATTR13 = lpn.LOT_ATTR13,
                    LOT_ATTR14 = lpn.LOT_ATTR14,
                    LOT_ATTR15 = lpn.LOT_ATTR15,
                    EXTERNAL_LOT = lpn.EXTERNAL_LOT,
                    PRODUCE_DATE = lpn.PRODUCE_DATE,
                    EXPIRE_DATE = lpn.EXPIRE_DATE,
                    SKU_PROPERTY = lpn.SKU_PROPERTY,
                    VENDOR_ID = lpn.VENDOR_ID,
                    IS_EDI_SYNC_FLG = "N",
                    LOC = lpn.LOC,
                    SKU_OWNER_ID = ss.SKU_OWNER_ID,
                    WH_ID = ss.WH_ID
                };

                data.Add(dto);
            });

            return data;
        }
    }
}
