using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.CustomsDeclaration.Mitano {
	public partial class UpdateReceivedQtyProcess {
		public UpdateReceivedQtyProcess(IWmsWorkContext unity) {
			this.unity = unity;
			unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
			repo = unity.Resolve<CrudRepositoryBase>();
		}

		/// <summary>
		/// An increase is checked against the receiving rules (InboundFunction.ReceivingRuleCheck) as a
		/// receiving of the added quantity on the same line; a decrease receives nothing and is not checked.
		/// </summary>
		void CheckReceivingRule() {
			var addQty = receivedQty - originalReceivedQty;
			if(addQty <= 0) {
				return;
			}
			var history = repo.GetByQuery<receipt_detail_history>(x => x.GUID == guid, asNoTracking: true).First();
			history.RECEIVED_QTY = addQty;
			var failed = unity.Resolve<InboundFunction>().ReceivingRuleCheck(unity, history).FirstOrDefault(f => f.IS_OK == "N");
			if(failed != null) {
				throw new BusinessException(failed.ERROR_MSG);
			}
		}

		/// <summary>
		/// The inventory transaction of the change: a receipt add of the increase, or a receipt sub of the decrease.
		/// </summary>
		void InsertInvTrans() {
			var changeQty = receivedQty - originalReceivedQty;
			unity.Resolve<InvTransRecord>().InsertReceiptInvTrans(unity, unitOfWork, ReceiptDetail, ReceiptDetailHistory,
				changeQty > 0 ? "ReceiptAdd" : "ReceiptSub", System.Math.Abs(changeQty));
		}

		/// <summary>
		/// The event log of the change: receipt, line, receiving record and the old and new quantity.
		/// </summary>
		void RecordLog() {
			var whGid = CommonMethod.GetWhGid(unity);
			MessageTool.SaveEventLog("WMS", "修改收货量", new {
				Receipt.RECEIPT_ID,
				ReceiptDetailHistory.RECEIPT_LINE_ID,
				GUID = guid,
				ORIGINAL_RECEIVED_QTY = originalReceivedQty,
				RECEIVED_QTY = receivedQty,
				WH_ID = whGid
			}.JsonSerializer(), Utility.GetLoginUser(), Utility.GetUserSessionID(), whGid: whGid, billId: Receipt.RECEIPT_ID);
		}
	}
}
