/*
 * Fills in inner-package data while in-transit pallets are received automatically. Callers give it
 * the inner case ID through Init and the generation step through SetGenerateProcess, then call
 * Exceute. Exceute reads that step's received and pack quantities, so the generation step must be
 * set first.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;


namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    /// <summary>
    /// 内包装托盘自动收货流程生成数据
    /// </summary>
    public class IntransitReceivingLpnDetailProcess : IDataProcessor<receipt_detail_history>
    {
        private CacheReceiptRelatedData relatedData;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private CrudRepositoryBase repo;
        ReceivingGenerateDataOfIntransitProcess generateDataProcess;
        BaseService autofillService;
        string innerCaseId;
        public IntransitReceivingLpnDetailProcess(CacheReceiptRelatedData relatedData, UnitOfWorkWrap<scmwmsContext> unitOfWork, CrudRepositoryBase repo)
        {
            this.relatedData = relatedData;
            this.unitOfWork = unitOfWork;
            this.repo = repo;
            autofillService = new BaseService();
        }

        public void Init(string innerCaseId)
        {
            this.innerCaseId = innerCaseId;
        }

        public void Exceute(List<receipt_detail_history> data)
        {

            // Every history record is tagged with the inner case ID in RDH_UDF3, even when the
            // quantity check below does not apply.
            data.ForEach(x => { x.RDH_UDF3 = innerCaseId; });
            // A short receipt stores the shortfall in LPN_DUDF5, the field InvCaseProcess reads as
            // the picked quantity, so the remaining quantity InvCaseProcess computes equals what
            // was received. For example, pack 10 and received 4 store "6". When no row is found,
            // nothing is written.
            if (generateDataProcess.ReceivedQty < generateDataProcess.InnerPackQty)
            {
                lpn_detail detail = repo.Get<lpn_detail>(x => x.CASE_ID == innerCaseId);
                if (detail != null)
                {
                    detail.LPN_DUDF5 = Convert.ToString(generateDataProcess.InnerPackQty - generateDataProcess.ReceivedQty);
                    detail.LPN_DUDF4 = "部分拣货";
                    autofillService.AutoFillModelData(detail);
                }
            }
        }

        internal void SetGenerateProcess(ReceivingGenerateDataOfIntransitProcess generateDataProcess)
        {
            this.generateDataProcess = generateDataProcess;
        }
    }
}
