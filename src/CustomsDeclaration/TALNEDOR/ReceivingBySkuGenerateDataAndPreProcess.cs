/*
 * Extends the default by-SKU receiving step with checks that run before the receipt history is
 * generated, plus follow-up work on the receipt lines. Init stores the SKU and defers to the base
 * before calling IncludeRejectedQty. Callers may then pass uploaded files, line extension values,
 * lot attributes and an order processor through setters. GetProcessData runs the quantity, detail
 * and login-user checks and only then asks the base for the history records. Exceute applies the
 * extension values to the lines' UDF rows and saves any files as attachments.
 */
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.CustomsDeclaration.TALNEDOR;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.TALNEDOR
{
    public partial class ReceivingBySkuGenerateDataAndPreProcess : DefaultReceivingGenerateDataProcess, ICommandProcessor, IHasLotAttributeInfo
    {
        public ReceivingBySkuGenerateDataAndPreProcess(IWmsWorkContext unity, SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor processor, SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData) : base(unity, processor, relatedData)
        {
        }

        private decimal arrivedQty;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        private CacheOwnerInfo ownerInfo;

        private LotAttributeInfo lotInfo;
        private List<FilesDTO> files;
        private string skuId;
        private UDFSettingDTO dudf;

        public override void Init(string receiptId, string skuId, decimal receivedQty, ReceivingSkuDTO receivingSkuInfo = null, InvKeyDTO receivingInvInfo = null)
        {
            this.skuId = skuId;
            // IncludeRejectedQty is called only after the base Init has stored the receipt, SKU
            // and quantities.
            base.Init(receiptId, skuId, receivedQty, receivingSkuInfo, receivingInvInfo);
            IncludeRejectedQty();
        }

        public void SetFiles(List<FilesDTO> files)
        {
            this.files = files;
        }

        public void SetDetailUdf(UDFSettingDTO detailUdf)
        {
            this.dudf = detailUdf;
        }

        public void SetLotAttributeInfo(LotAttributeInfo lotInfo)
        {
            this.lotInfo = lotInfo;
        }
        ReceivingProcessor orderProcessor;
        public void SetProcess(ReceivingProcessor processor)
        {
            orderProcessor = processor;
        }

        CacheReceiptRelatedData receiptRelatedData;
        public override List<DTO.Edit.ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            // Validation throws before the base builds any history records, so an invalid request
            // yields none.
            Validation();
            return base.GetProcessData();
        }

        private void Validation()
        {
            CheckReceivedQtyValid();
            CheckHasReceivingDetails();
            CheckHasUserInfo();
        }

        private void CheckReceivedQtyValid()
        {
            if (receivedQty <= 0)
            {
                throw new BusinessException(string.Format(C.R("货品{0}收货量必须大于0"), receivingSkuInfo.SkuId));
            }
        }
      

        /// <summary>
        /// The receiving records are written under the login user (ReceivingProcessor reads its
        /// UserID), so a request without one is refused here.
        /// </summary>
        private void CheckHasUserInfo()
        {
            if (string.IsNullOrEmpty(Utility.GetLoginUser()?.UserID))
            {
                throw new BusinessException(C.R("未获取到登录用户信息"));
            }
        }

        /// <summary>
        /// Saves the uploaded files as attachment records of the SKU's receipt lines
        /// (ReceiveAttachmentInfo), when any are given.
        /// </summary>
        private void SaveFiles()
        {
            if (files == null || !files.Any())
            {
                return;
            }
            // ReceiveAttachmentInfo takes its order ids from the first detail, so GetDetails must
            // return at least one line whenever files are given.
            var attachment = unity.Resolve<ReceiveAttachmentInfo>();
            attachment.Init(files, GetDetails());
            attachment.CreateAttachmentInfo();
        }

        public void Exceute()
        {
            // Extension values are applied before the files are saved, and each step is skipped
            // when its input was not set.
            UpdateUdf();
            SaveFiles();
        }

        public void UpdateUdf()
        {
            var details = GetDetails();
            // When no extension values were set, the update stops here, after the details have
            // already been read.
            if (dudf == null) return;
            // UDF rows are looked up by the line ids from GetDetails, and each row is passed to
            // Extend with the extension values and the prefix RD_.
            var iuf = relatedData.GetDetailUdfs(details.Select(a => a.LINE_ID).ToList());
            if (iuf != null && iuf.Any())
            {
                foreach (var item in iuf)
                {
                    item.Extend(dudf, "RD_");
                }
            }
        }
    }
}
