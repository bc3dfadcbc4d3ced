/*
 * Rejects a quantity of one SKU across chosen receipt lines and stores the reason, the remark and
 * any uploaded files. Exceute loads the lines and their UDF rows from the receipt cache, checks
 * the quantity and spreads it over the lines in Process. It then records the files as attachments
 * against those lines. The order matters: Process relies on the cap checked in Validation to use
 * up the whole quantity, and the attachments need lines that are loaded and known to be non-empty.
 */
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.TALNEDOR
{
    using System.Collections.Generic;
    using System.Linq;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.DTO.CustomsDeclaration.TALNEDOR;

    public partial class RejectedBySkuProcess
    {
        private decimal rejectedQty;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;

        List<FilesDTO> files;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public RejectedBySkuProcess(Quantum.Framework.IWmsWorkContext unity, CacheReceiptRelatedData relatedData)
        {
            this.unity = unity;
            this.relatedData = relatedData;
            repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
        }

        public void Init(string receiptId, string skuId, List<decimal> LineIds, decimal rejectedQty, string rejectedReason, string remark, List<FilesDTO> files)
        {
            this.receiptId = receiptId;
            this.skuId = skuId;
            lineIds = LineIds;
            this.rejectedQty = rejectedQty;
            this.rejectedReason = rejectedReason;
            this.remark = remark;
            this.files = files;
        }


        private string receiptId;
        private string skuId;
        private List<decimal> lineIds;
        private string rejectedReason;
        private string remark;
        Quantum.Framework.IWmsWorkContext unity;
        CacheReceiptRelatedData relatedData;
        List<receipt_detail> details;
        List<receipt_detail_udf> detailUdfs;

        public void Exceute()
        {
            SetRelateDate();
            Validation();
            Process();
            SaveFiles();
        }

        public void Process()
        {

            // The split is greedy, in list order. Each line's room is EXPECTED_QTY minus
            // RECEIVED_QTY minus REJECTED_QTY with nulls counted as 0, and lines with no room are
            // skipped. For 5 spread over lines (10, 7, 1) and (8, 3, null), the first takes 2 and
            // ends with REJECTED_QTY 3, and the second takes 3 and ends with 3.
            decimal leftQty = this.rejectedQty;
            foreach (var detail in details)
            {
                // The UDF row is fetched before the room check, so every loaded line, even one
                // that is skipped, needs a row with its LINE_ID or First throws.
                receipt_detail_udf detailUdf = detailUdfs.First(a => a.LINE_ID == detail.LINE_ID);
                decimal thisdefaultqty = (detail.EXPECTED_QTY ?? 0) - (detail.RECEIVED_QTY ?? 0) - (detail.REJECTED_QTY ?? 0);
                if (thisdefaultqty <= 0)
                {
                    continue;
                }
                if (leftQty <= thisdefaultqty)
                {
                    // A null REJECTED_QTY counts as 0, as it does in the cap.
                    detail.REJECTED_QTY = (detail.REJECTED_QTY ?? 0) + leftQty;
                    leftQty = 0;
                }
                else
                {
                    detail.REJECTED_QTY = (detail.REJECTED_QTY ?? 0) + thisdefaultqty;
                    leftQty = leftQty - thisdefaultqty;
                }
                // Reason and remark are set only on lines that took part of the quantity; skipped
                // lines and lines after the break keep their own.
                detail.DAMAGE_REASON_SC = rejectedReason;
                detailUdf.RD_REMARK = remark;
                if (leftQty == 0) break;
            }
        }


        public void SetRelateDate()
        {
            relatedData.Register(receiptId);
            // Lines and UDF rows are read by the same line ids, after the receipt has been
            // registered with the cache.
            details = relatedData.GetDetails(lineIds);
            detailUdfs = relatedData.GetDetailUdfs(lineIds);
        }

        private void Validation()
        {
            CheckHasDetails();
            CheckRejectedQty();
        }

        /// <summary>
        /// Saves the uploaded files as attachment records of the rejected receipt lines
        /// (ReceiveAttachmentInfo), when any are given.
        /// </summary>
        private void SaveFiles()
        {
            if (files == null || !files.Any())
            {
                return;
            }
            var attachment = unity.Resolve<ReceiveAttachmentInfo>();
            // The lines are passed after Process, so the attachments go to the non-empty list that
            // CheckHasDetails accepted, and their order ids come from its first line.
            attachment.Init(files, details);
            attachment.CreateAttachmentInfo();
        }

        private void CheckHasDetails()
        {
            if (!details.Any())
            {
                throw new BusinessException(string.Format(C.R("货品{0}未查询到入库明细"), skuId));
            }
        }

        private void CheckRejectedQty()
        {
            if (rejectedQty <= 0)
            {
                throw new BusinessException(string.Format(C.R("货品{0}拒收量必须大于0"), skuId));
            }
            // Any null quantity counts as 0, as in Process.
            if (rejectedQty > details.Sum(a => ((a.EXPECTED_QTY ?? 0) - (a.RECEIVED_QTY ?? 0)) - (a.REJECTED_QTY ?? 0)))
            {
                throw new BusinessException(string.Format(C.R("货品{0}拒收数量大于可拒收量"), skuId));
            }
        }
    }

}
