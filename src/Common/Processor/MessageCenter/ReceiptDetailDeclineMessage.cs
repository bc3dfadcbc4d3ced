/*
 * Notifies the user who created a receipt line about damaged quantity found in QC. The stored
 * record here is the receipt_detail itself. The QC line only serves to find it, and SetQcData
 * takes the damaged quantity. The text uses the external receipt id when set, otherwise the
 * receipt id, along with the line's owner, its SKU and that quantity.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Inbound;
using SCM.WMS7.Service.Common.Processor.MessageCenter;
using Quantum;
using System.Collections.Generic;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.Processor.MessageCenter
{
    /// <summary>
    /// 入库商品不合格事件消息
    /// </summary>
    public partial class ReceiptDetailDeclineMessage : MessageCenter<receipt_detail>, IInboundDetail
    {
        qc_detail _qcDetail;
        /// <summary>
        /// Zero until SetQcData runs, and Push writes nothing for a zero quantity.
        /// </summary>
        decimal _qcDamageQty;

        public ReceiptDetailDeclineMessage(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string CotentTemplate => C.R("Processor_MessageCenter_000004");

        /// <summary>
        /// 设置明细
        /// </summary>
        /// <param name="qcId"></param>
        /// <param name="lineId"></param>
        /// <param name="damageQty">破损数量</param>
        public void SetQcData(string qcId, decimal lineId, decimal damageQty)
        {
            // If the QC line is missing, the record is not replaced. Push then acts on whatever
            // Init set before, or fails in CheckExist when nothing was set.
            _qcDetail = Repo.GetByID<qc_detail>(qcId, lineId);
            _qcDamageQty = damageQty;

            if (_qcDetail != null)
            {
                Init(_qcDetail.RECEIPT_ID, _qcDetail.RECEIPT_LINE_ID.GetValueOrDefault());
            }
        }

        public void Init(string receiptId, decimal lineId)
        {
            Init(Repo.GetByID<receipt_detail>(receiptId, lineId));
        }

        public void Init(receipt_detail detail)
        {
            this.Message = detail;
        }

        protected override MessageCenterArgs BuildRecrod()
        {
            return new MessageCenterArgs()
            {
                Id = !string.IsNullOrEmpty(this.Message.EXTERNAL_RECEIPT_ID) ? this.Message.EXTERNAL_RECEIPT_ID : this.Message.RECEIPT_ID,
                OwnerId = this.Message.OWNER_ID,
                SkuId = this.Message.SKU_ID,
                Qty = _qcDamageQty
            };
        }

        protected override receipt_detail GetMessage()
        {
            return this.Message;
        }

        /// <summary>
        /// The user who created the receipt line; none when it has no creator.
        /// </summary>
        protected override List<string> GetMsgTo()
        {
            var results = new List<string>();
            if (!string.IsNullOrEmpty(this.Message?.CREATED_BY))
            {
                results.Add(this.Message.CREATED_BY);
            }
            return results;
        }
    }
}
