/*
 * Notifies the user who created a QC line that part of it was declined. The stored record is the
 * qc_detail. The receipt line it points to supplies the owner, the SKU and the id for the text:
 * the external receipt id when set, otherwise the receipt id. The quantity is the declined
 * quantity given to SetQcData. Use the three-argument SetQcData, or call Init, before Push, since
 * BuildRecrod reads the receipt line.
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
    /// 来源商品不合格事件消息
    /// </summary>
    public partial class QcDetailDeclineMessage : MessageCenter<qc_detail>, IInboundDetail
    {
        receipt_detail _detail;
        /// <summary>
        /// Zero until the three-argument SetQcData runs, and Push writes nothing for a zero
        /// quantity.
        /// </summary>
        decimal _declineQty;

        public QcDetailDeclineMessage(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string CotentTemplate => C.R("Processor_MessageCenter_000003");


        /// <summary>
        /// 设置入库明细
        /// </summary>
        /// <param name="qcId"></param>
        /// <param name="lineId"></param>
        public void SetQcData(string qcId, decimal lineId)
        {
            // Sets only the record; the receipt line and the declined quantity stay as they were.
            Message = Repo.GetByID<qc_detail>(qcId, lineId);
        }

        /// <summary>
        /// 设置入库明细
        /// </summary>
        /// <param name="qcId"></param>
        /// <param name="lineId"></param>
        /// <param name="declineQty"></param>
        public void SetQcData(string qcId, decimal lineId, decimal declineQty)
        {
            SetQcData(qcId, lineId);
            _declineQty = declineQty;

            if (Message != null)
            {
                // A null receipt line number is read as 0. When the QC line is not found, no
                // receipt line is loaded and Push fails in CheckExist.
                Init(Message.RECEIPT_ID, Message.RECEIPT_LINE_ID.GetValueOrDefault());
            }
        }

        public void Init(string receiptId, decimal lineId)
        {
            Init(Repo.GetByID<receipt_detail>(receiptId, lineId));
        }

        public void Init(receipt_detail detail)
        {
            _detail = detail;
        }

        protected override MessageCenterArgs BuildRecrod()
        {
            return new MessageCenterArgs()
            {
                Id = !string.IsNullOrEmpty(_detail.EXTERNAL_RECEIPT_ID) ? _detail.EXTERNAL_RECEIPT_ID : _detail.RECEIPT_ID,
                OwnerId = _detail.OWNER_ID,
                SkuId = _detail.SKU_ID,
                Qty = _declineQty
            };
        }

        protected override qc_detail GetMessage()
        {
            return Message;
        }

        /// <summary>
        /// The user who created the QC line; none when it has no creator.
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
