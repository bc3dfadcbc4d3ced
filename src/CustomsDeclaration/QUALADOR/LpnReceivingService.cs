/*
 * Receives a batch of receipt lines with their LPN and location through the shared receiving
 * application service. The constructor resolves its collaborators from the work context. Init must
 * run before Execute, since it records the input and fills the receipt cache that the data process
 * later reads. Execute plugs LpnReceivingGenerateDataProcess into the receiving service, so that
 * history records come from the input lines, and then receives by receipt line id.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ValidateOperation;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query.Param;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR
{
    public class LpnReceivingService
    {
        IWmsWorkContext _unity;
        UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWork;
        UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWorkWrap;
        CrudRepositoryBase _repo;

        List<string> receiptIds;
        List<VReceiptDetailListQueryDTO> detailQueryList;

        ReceiptReceivingAppService receiptAppService;


        public LpnReceivingService(IWmsWorkContext unity)
        {
            this._unity = unity;
            this._unitOfWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            this._unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext>>();
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this.receiptAppService = unity.Resolve<ReceiptReceivingAppService>();
            this.relatedData = unity.Resolve<Lorrovex.CacheReceiptRelatedDataExtension>();
            this.generateDataProcess = unity.Resolve<LpnReceivingGenerateDataProcess>();
        }
        Lorrovex.CacheReceiptRelatedDataExtension relatedData;
        LpnReceivingGenerateDataProcess generateDataProcess;

        public void Init(List<VReceiptDetailListQueryDTO> list)
        {
            // Each receipt is loaded once, however many of its lines are in the input.
            receiptIds = list.Select(c => c.RECEIPT_ID).Distinct().ToList();
            detailQueryList = list;
            // The predicate keeps rows of the listed receipts whose RECEIPT_STATUS_SC is at most
            // Received.
            relatedData.Fill(receiptIds, new List<receipt_detail>(), null, null, new List<receipt_serial_detail>(), d => 
               receiptIds.Contains(d.RECEIPT_ID) && d.RECEIPT_STATUS_SC <= ReceiptStatus.Received);
        }

        public void Execute()
        {
            // The data process and this service hold the same cache instance, so it sees what Init
            // loaded.
            generateDataProcess.Init(detailQueryList, relatedData);
            receiptAppService.SetGenerateProcess(generateDataProcess);
            // Receiving is driven by RECEIPT_LINE_ID, passed as strings, not by LINE_ID.
            List<string> receiptLineIds = detailQueryList.Select(c => c.RECEIPT_LINE_ID.ToString()).ToList();
            receiptAppService.Receiving(receiptLineIds, null);
        }
    }
}
