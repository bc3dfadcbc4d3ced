/*
 * Stamps receipt history rows with an inner case id. When less than the inner pack quantity was
 * received, it also records the shortfall on the matching lpn_detail. Init supplies the id and
 * SetGenerateProcess supplies the quantities, and both must be called before Exceute. Without
 * SetGenerateProcess, the quantity comparison throws NullReferenceException.
 */
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    /// <summary>
    /// 实时入库LPN动态更新
    /// </summary>
    public class IntransitReceivingLpnDetailProcess : IDataProcessor<receipt_detail_history>
    {
        CacheReceiptRelatedData relatedData;
        UnitOfWorkWrap<scmwmsContext> unitOfWork;
        CrudRepositoryBase repo;
        ReceivingGenerateDataOfIntransitProcess generateDataProcess;
        BaseService autofillService;
        private string innerCaseId;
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
            // Every row receives the id given to Init, or null if Init was never called.
            data.ForEach(x => x.RDH_UDF3 = innerCaseId);
            // For example, InnerPackQty 10 and ReceivedQty 4 store "6" in LPN_DUDF5 and set the
            // partial status text in LPN_DUDF4. When the two are equal, or more was received, the
            // lpn row is not touched.
            if (generateDataProcess.ReceivedQty< generateDataProcess.InnerPackQty)
            {
                // The lpn_detail is matched by CASE_ID against the inner case id. If there is no
                // match, nothing is recorded.
                var lpn=repo.Get<lpn_detail>(x=>x.CASE_ID== innerCaseId, false);
                if (lpn!=null)
                {
                    lpn.LPN_DUDF5 = Convert.ToString(generateDataProcess.InnerPackQty - generateDataProcess.ReceivedQty);
                    lpn.LPN_DUDF4 = "部分拣货";
                    // The changed entity goes through AutoFillModelData after both fields are set.
                    autofillService.AutoFillModelData(lpn);
                }
            }
        }

        /// <summary>
        /// 设置执行生成收货数据参数
        /// </summary>
        /// <param name="generateDataProcess"></param>
        internal void SetGenerateProcess(ReceivingGenerateDataOfIntransitProcess generateDataProcess)
        {
            this.generateDataProcess = generateDataProcess;
        }
    }
}
