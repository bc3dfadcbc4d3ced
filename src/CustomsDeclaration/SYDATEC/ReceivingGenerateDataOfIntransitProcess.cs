/*
 * Prepares the receiving data for an in-transit receipt identified by LPN or case, optionally
 * narrowed to one inner case. Init registers the receipt with a detail filter on status and on LPN
 * or case id. GetProcessData defaults the quantity to what is still expected before the base class
 * builds the history rows. Validate loads the filtered details and requires them to exist and the
 * receipt's case codes to be synced. When an inner case is given, it also checks that the inner
 * case belongs to the outer case and has not been received.
 */
using AutoMapper;
using AutoMapper.Internal;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud.Models.Thrid;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Validation;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Const;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Generic;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.Validation;
using SCM.WMS7.Service.Common.Processor.Validation.Standard.Receipt;
using SCM.WMS7.Service.Common.WhSearch;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Lpn;
using SCM.WMS7.Service.NextNumGen;
using SCM.WMS7.Service.ReceiveLit;
using SCM.WMS7.Service.ReceiveSerialLit;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    /// <summary>
    /// 拆箱收货服务构建数据流程
    /// </summary>
    public partial class ReceivingGenerateDataOfIntransitProcess : ReceivingGenerateDataProcess
    {
        /// <summary>
        /// 仓库库存服务
        /// </summary>
        private CrudRepositoryBase repo;

        /*构造流参数*/
        private string receiptId;
        /// <summary>
        /// The outer case id, used by Init's filter and by the inner-case match check.
        /// </summary>
        private string caseId;
        /// <summary>
        /// A blank value means a whole case or LPN is being received, which skips the inner-case
        /// checks in Validate.
        /// </summary>
        private string innerCaseId;
        /// <summary>
        /// Loaded in Validate from relatedData, using the filter registered in Init.
        /// </summary>
        private List<receipt_detail> details;

        /*构造进出*/
        public ReceivingGenerateDataOfIntransitProcess(ReceivingProcessor processor, CacheReceiptRelatedData relatedData,
            ISkuPackService packInfo, ReceiptExistsValidation validation, SerialNumberProcess serialNumberProcess, UnitOfWorkWrap<scmwmsContext> unitOfWork, CrudRepositoryBase repo)
            : base(processor, relatedData, packInfo, validation, serialNumberProcess,unitOfWork)
        {
            this.repo = repo;
        }



        public decimal InnerPackQty { get; private set; }

        public decimal ReceivedQty
        {
            get { return this.receivedQty; }
        }

        public void Init(string receiptId, string lpnId, string caseId, string innerCaseId, decimal? receivedQty = null)
        {
            this.receiptId = receiptId;
            this.caseId = caseId;
            this.innerCaseId = innerCaseId;

            // Only New lines qualify, unless an inner case is given; then PartReceived lines also
            // qualify, so a case already partly received through other inner cases stays
            // selectable.
            var status = new List<int>() { ReceiptStatus.New };
            if (!string.IsNullOrWhiteSpace(innerCaseId))
            {
                status.Add(ReceiptStatus.PartReceived);
            }
            var expression = new DefaultLambdaExpression<receipt_detail>(x => status.Contains(x.RECEIPT_STATUS_SC));
            // An LPN takes precedence: the case id filter applies only when lpnId is blank, and
            // lpnId is not kept after Init.
            if (!string.IsNullOrWhiteSpace(lpnId))
            {
                expression.Append(x => x.LPN_ID == lpnId);
            }
            else
            {
                expression.Append(x => x.CASE_ID == caseId);
            }
            relatedData.Register(receiptId, expression.GetExpression());

            // A null quantity becomes 0, which GetProcessData treats as not supplied; an explicit
            // 0 is treated the same way.
            this.receivedQty = receivedQty ?? 0;
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        public override List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            // For lines expecting 10 with 4 received and 5 with 0 received, the default becomes
            // 11; a null total falls back to 0.
            if (this.receivedQty == 0)
            {
                var details = relatedData.GetDetails();
                this.receivedQty = (details.Sum(n => n.EXPECTED_QTY - n.RECEIVED_QTY) ?? 0);
            }

            return base.GetProcessData();
        }

        /// <summary>
        /// 验证方法
        /// </summary>
        protected override void Validate()
        {
            // Reads the details through the filter from Init, so only lines matching the status
            // and the LPN or case are checked.
            this.details = relatedData.GetDetails();
            CheckDetailExist();
            CheckIsSyncLpnDetail();
            if (!string.IsNullOrWhiteSpace(innerCaseId))
            {
                CheckIsMatchInnerCaseId();
                CheckInnerCaseIsReceived();
                CheckReceivedQty();
            }
        }

        /// <summary>
        /// 检查入库明细是否存在
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckDetailExist()
        {
            if (!this.details.Any())
            {
                throw new BusinessException(C.R("入库明细不存在或已操作过收货"));
            }
        }

        /// <summary>
        /// 检查是否同步上架标签数据
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckIsSyncLpnDetail()
        {
            // Requires at least one receipt_udf row for this receipt with R_UDF5 "Y", which marks
            // that the case codes have arrived.
            if (!repo.GetQueryableByQuery<receipt_udf>(x => x.RECEIPT_ID == receiptId && x.R_UDF5 == "Y", false).Any())
            {
                throw new BusinessException(C.R("箱码还没同步过来，不能收货"));
            }
        }

        /// <summary>
        /// 检查内包装号是否匹配箱号
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckIsMatchInnerCaseId()
        {
            // The inner case must appear in lpn_detail with its LPN_DUDF1 equal to the outer case
            // id being received.
            if (!repo.GetQueryableByQuery<lpn_detail>(x => x.CASE_ID == innerCaseId && x.LPN_DUDF1 == caseId, false).Any())
            {
                throw new BusinessException(C.R("内包装号和箱号不匹配"));
            }
        }

        /// <summary>
        /// 检查内包装号是否已收货
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckInnerCaseIsReceived()
        {
            // Any history row of this receipt whose RDH_UDF3 holds the inner case id means the
            // inner case was already received.
            if (repo.GetQueryableByQuery<receipt_detail_history>(x => x.RECEIPT_ID == receiptId && x.RDH_UDF3 == innerCaseId, false).Any())
            {
                throw new BusinessException(C.R("该内包装号已收过货"));
            }
        }
    }
}
