/*
 * Runs one ASN receiving pass for a single receipt. Init stores the receipt ID, receive type, LPN,
 * location, serial source and edited detail lines, then fills and registers a receipt cache
 * limited to the SKUs on those lines. Execute passes that cache, plus a second cache resolved from
 * the work context, to the generate and additional processes, plugs both into the receiving
 * application service and runs Receiving. Init must run before Execute, because Execute reads the
 * fields Init sets. GetPrintCaseData reads print data from the additional process that Execute
 * configured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using Newtonsoft.Json;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using Dapper;

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    public class ASNReceivingService
    {
        private IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private CrudRepositoryBase _repo;

        /// <summary>
        /// Cache filled in Init and shared with both processes. Execute declares a local with the
        /// same name but a different type, so it has to use this.relatedData to reach this field.
        /// </summary>
        protected CacheReceiptRelatedDataExtension relatedData;
        private String receiptId;
        private string lpnId;
        private string loc;
        private string serialFrom;
        private String currentReceiveType;
        List<string> skuIds; //所有的SkuId，去重
        List<string> caseIds; //所有的箱规Id，去重
        private List<ReceiptDetailEditDTO> detailEditList;
        private ReceiptReceivingAppService receiptAppService;
        private ASNReceivingPreProcess preProcess;
        private ASNReceivingGenerateDataProcess generateDataProcess;
        private ASNReceivingAdditionalProcess additionalProcess;

        public ASNReceivingService(IWmsWorkContext unity, UnitOfWork<scmwmsContext>
            unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap
        )
        {
            this._unity = unity;
            this._unitOfWork = unitOfWork;
            this._unitOfWorkWrap = unitOfWorkWrap;
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this.relatedData = unity.Resolve<CacheReceiptRelatedDataExtension>();
            this.receiptAppService = unity.Resolve<ReceiptReceivingAppService>();
            this.preProcess = unity.Resolve<ASNReceivingPreProcess>();
            this.generateDataProcess = unity.Resolve<ASNReceivingGenerateDataProcess>();
            this.additionalProcess = unity.Resolve<ASNReceivingAdditionalProcess>();
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        public void Init(string _receiptId, string _receiveType, List<ReceiptDetailEditDTO> list, string _lpnId, string _loc, string _serialFrom)
        {
            receiptId = _receiptId;
            lpnId = _lpnId;
            loc = _loc;
            serialFrom = _serialFrom;
            currentReceiveType = _receiveType;
            detailEditList = list;
            // Lines whose CASE_ID fails CheckIsNull are skipped, so caseIds can be empty while
            // skuIds is not.
            caseIds = list.Where(w => !w.CASE_ID.CheckIsNull()).Select(c => c.CASE_ID).Distinct().ToList();
            skuIds = list.Select(c => c.SKU_ID).Distinct().ToList();

            //注册收货缓存
            var excution = relatedData;
            // Keeps only detail rows for the listed SKUs that are not fully received and whose
            // status is below Received. For example, a row with 10 expected and 10 received is
            // left out. Lots get no filter. Equipment and serial rows must be New, and equipment
            // rows also need EQUIPMENT_UDF1 to match a listed SKU.
            excution.Fill(new List<string> { receiptId }, new List<receipt_detail>(), new List<receipt_detail_lot>(), new List<receipt_equipment_detail>(), new List<receipt_serial_detail>(),
            d => skuIds.Contains(d.SKU_ID) && d.RECEIVED_QTY < d.EXPECTED_QTY && d.RECEIPT_STATUS_SC < (int)SCM.WMS7.DTO.Enum.ReceiptStatus.Received,
                null,
                d => d.EQIPMENT_STATUS == CommonStatus.New.ToString() && skuIds.Contains(d.EQUIPMENT_UDF1),
                d => d.SERIAL_STATUS == CommonStatus.New);
            // Register takes the same predicates as Fill, so a change to one must be copied to the
            // other.
            excution.Register(receiptId,
            d => skuIds.Contains(d.SKU_ID) && d.RECEIVED_QTY < d.EXPECTED_QTY && d.RECEIPT_STATUS_SC < (int)SCM.WMS7.DTO.Enum.ReceiptStatus.Received,
                null,
                d => d.EQIPMENT_STATUS == CommonStatus.New.ToString() && skuIds.Contains(d.EQUIPMENT_UDF1),
                d => d.SERIAL_STATUS == CommonStatus.New);
        }

        public void Execute() {
            #region 获取所有的明细skuId
            var listSkuId = detailEditList.Select(c => c.SKU_ID).Distinct().ToList();
            #endregion
            // Resolved fresh on each call and registered with no filters, unlike the field cache.
            var relatedData = _unity.Resolve<CacheReceiptRelatedData>();
            relatedData.Register(receiptId, null, null, null);
            generateDataProcess.Init(receiptId, currentReceiveType, lpnId, loc, this.relatedData,listSkuId, caseIds);
            // An empty or null serial source falls back to RFCollection.
            additionalProcess.Init(currentReceiveType, lpnId, this.relatedData, relatedData, string.IsNullOrEmpty(serialFrom) ? InvSerialFrom.RFCollection : serialFrom);

            // Both processes must be set before Receiving, because Receiving runs with whatever
            // processes the service holds at that point.
            receiptAppService.SetGenerateProcess(generateDataProcess);
            receiptAppService.SetAdditionalProcess(additionalProcess);
            // Serial receiving is turned off for this run.
            ReceiptOptions options = new ReceiptOptions() { IsSerialReceiving = false };
            receiptAppService.Receiving(receiptId, null, options, null);
        }

        public List<ReceiptDetailEditDTO> GetPrintCaseData()
        {
            return additionalProcess.GetPrintData();
        }
    }
}
