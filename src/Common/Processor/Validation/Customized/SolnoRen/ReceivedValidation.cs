/*
 * Blocks receiving lines of a TI03 receipt until the custom fields of each related line show both
 * the production-issued and arrived statuses; receipts of other types pass unchecked.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Validation.Customized.SolnoRen
{
    public class ReceivedValidation : IValidation<List<receipt_detail>>
    {
        private CrudRepositoryBase repo;
        public ReceivedValidation(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void Valid(object data)
        {
            Valid(data as List<receipt_detail>);
        }

        /// <summary>
        /// A null list throws; an empty list returns early, which also keeps First() below from
        /// throwing.
        /// </summary>
        public void Valid(List<receipt_detail> data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("receipt_detail", "入库明细为空");
            }

            if (data.Count == 0)
            {
                return;
            }

            //检查
            CheckReceipTakematerialCompleted(data);

        }

        //收货“生产已发”“已到货”状态判断
        void CheckReceipTakematerialCompleted(List<receipt_detail> data)
        {
            //如果为“领料入库”
            var receiptId = data.First().RECEIPT_ID;
            // All rows are treated as belonging to the first row's receipt; a missing receipt, or
            // one of another type, skips the check.
            var receiptEntity = repo.Get<receipt>(n => n.RECEIPT_ID == receiptId, false);
            // ReceiptType.TI03.ToString() yields the enum name "TI03", which is the value
            // RECEIPT_TYPE_SC must equal.
            if (receiptEntity == null || receiptEntity.RECEIPT_TYPE_SC != ReceiptType.TI03.ToString())
            {
                return;
            }
            var lineIds = data.Select(n => n.LINE_ID).ToArray();

            var details = repo
                .GetByQuery<receipt_detail_udf>(n => n.RECEIPT_ID == receiptId && lineIds.Contains(n.LINE_ID), true, false);

            // Any loaded UDF row with RD_UDF6 other than 生产已发 or RD_UDF10 other than 已到货 blocks
            // the receipt; lines that have no UDF row are not loaded and so cannot block it.
            if (details.Any(n => string.IsNullOrEmpty(n.RD_UDF6) ||  string.IsNullOrEmpty(n.RD_UDF10) ||n.RD_UDF6 != "生产已发" ||  n.RD_UDF10 != "已到货"))
            {
                throw new BusinessException("该领料流程未完结，无法收货");
            }

        }

        /// <summary>
        /// Only the member name is used, through ToString; its numeric value plays no part.
        /// </summary>
        private enum ReceiptType
        {
            [Description("领料入库")]
            TI03 = 0,
        }
    }
}
