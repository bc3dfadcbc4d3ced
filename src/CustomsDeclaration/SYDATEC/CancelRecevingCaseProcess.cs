/*
 * A data processor over receipt_detail_history records that holds the InvCaseProcess inner-package
 * handler, the repository and the cached receipt data. All three are supplied by a constructor
 * that is invoked through reflection.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using System.Cache;
using Quantum.FrameWorkCore.EFEx;


namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    /// <summary>
    /// 1、取消ASN收货后处理数据
    /// </summary>
    public class CancelRecevingCaseProcess : IDataProcessor<receipt_detail_history>
    {
        protected CacheReceiptRelatedData relatedData;
        private receipt receipt;
        InvCaseProcess invCaseProcess;
        bool IsInnerCase;
        private CrudRepositoryBase repo;
        /// <summary>
        /// 反射调用的构造函数
        /// </summary>
        /// <param name="caseProcess"></param>
        /// <param name="repo"></param>
        /// <param name="relatedData"></param>
        public CancelRecevingCaseProcess(InvCaseProcess caseProcess, CrudRepositoryBase repo, CacheReceiptRelatedData relatedData)
        {
            invCaseProcess = caseProcess;
            this.repo = repo;
            this.relatedData = relatedData;
        }

        /// <summary>
        /// The inner-case flag is not a constructor argument. It stays false until a caller sets it
        /// through this method.
        /// </summary>
        public void SetIsInnerCase(bool isInnerCase)
        {
            IsInnerCase = isInnerCase;
        }
    }
}
