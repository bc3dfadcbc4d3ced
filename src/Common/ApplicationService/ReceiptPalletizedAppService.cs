/*
 * Holds the collaborators used to palletize receipts. They arrive through setter methods after
 * construction, not through the constructor. It also holds private guard checks that stop the
 * operation by throwing a BusinessException. Callers must set the collaborators before any code
 * reads those fields, because the constructor leaves them unset.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailLpnProcess;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class ReceiptPalletizedAppService : AppServiceBase
    {
        private PalletizedProcessor processor;

        /// <summary>
        /// Optional extra processor for receipt_detail_lpn rows; each call to SetAdditionalProcess
        /// replaces the previous one.
        /// </summary>
        private IDataProcessor<receipt_detail_lpn> additionalProcess;

        private IGenerateReceiptDetailLpnProcess generate;

        private IGenerateReceiptProcess generateReceiptProcess;

        public void SetAdditionalProcess(IDataProcessor<receipt_detail_lpn> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        /// <summary>
        /// Only forwards the work context and both units of work to the base class.
        /// </summary>
        public ReceiptPalletizedAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// 设置生成码盘明细器
        /// </summary>
        /// <param name="generate"></param>
        public void SetGenerateProcess(IGenerateReceiptDetailLpnProcess generate)
        {
            this.generate = generate;
        }

        /// <summary>
        /// 检查货主唯一
        /// </summary>
        /// <param name="receips"></param>
        private void CheckOwnerUnqiue(List<receipt> receips)
        {
            // Counts distinct OWNER_ID values. For owners A, A, B there are two, so it throws. An
            // empty list has zero owners and passes.
            if (receips.Select(n => n.OWNER_ID).Distinct().ToList().Count > 1)
            {
                throw new BusinessException(C.R("入库单存在多个货主"));
            }
        }

        /// <summary>
        /// 检查存在可码盘
        /// </summary>
        /// <param name="rdls"></param>
        private void CheckHasRdls(List<ReceiptDetailLpnEditDTO> rdls)
        {
            // An empty list throws here. A null list fails inside Any with an
            // ArgumentNullException instead of this message.
            if (!rdls.Any())
            {
                throw new BusinessException(C.R("没有可码盘明细数据"));
            }
        }

        /// <summary>
        /// 设置生成入库单
        /// </summary>
        /// <param name="generateReceiptProcess"></param>
        public void SetGenerateReceiptProcess(IGenerateReceiptProcess generateReceiptProcess)
        {
            this.generateReceiptProcess = generateReceiptProcess;
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        private void SendMessage()
        {
            // Passes the shared work context held in Unity to the common helper.
            AppServiceCommon.SendMessage(Unity);
        }


    }
}
