/*
 * Replaces the received quantity of one receipt history line with a new value and carries the
 * difference through the receipt, receipt line, putaway rows and related inventory rows. Init sets
 * the history id and target quantity. Execute then runs checks that throw a business exception
 * before any quantity changes, backs out the old quantity, adds the new one, and recomputes
 * receipt and process-step statuses. Related rows load lazily through properties that cache them
 * in fields, so checks and updates share the same instances.
 */
using System;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service.CustomsDeclaration.Mitano {
	public partial class UpdateReceivedQtyProcess {
		IWmsWorkContext unity;
		UnitOfWork<scmwmsContext> unitOfWork;
		CrudRepositoryBase repo;
		string guid;
		decimal receivedQty;
		decimal originalReceivedQty;
		/// <summary>
		/// Caches behind the lazy properties below: a row is fetched on first access and reused
		/// once found, while a lookup that returns null is retried on the next access.
		/// </summary>
		receipt receipt;
		receipt_detail receiptDetail;
		receipt_detail_history receiptDetailHistory;
		putaway_detail putawayDetail;
		putaway_task_detail taskDetail;
		inv_lot_loc_lpn_case inv;
		inv_lot invLot;
		inv_key_lot invKeyLot;
		inv_sku_loc invSkuLoc;
		lpn lpn;

		/// <summary>
		/// Must precede Execute, because guid keys the history row and, through it, every other
		/// lookup.
		/// </summary>
		public void Init(string guid, decimal receivedQty) {
			this.guid = guid;
			this.receivedQty = receivedQty;
		}

		receipt Receipt { get { return receipt ?? (receipt = repo.GetByID<receipt>(ReceiptDetailHistory.RECEIPT_ID)); } }

		receipt_detail ReceiptDetail { get { return receiptDetail ?? (receiptDetail = repo.GetByID<receipt_detail>(ReceiptDetailHistory.RECEIPT_ID, ReceiptDetailHistory.RECEIPT_LINE_ID)); } }

		receipt_detail_history ReceiptDetailHistory {
			get {
				if(receiptDetailHistory == null) {
					receiptDetailHistory = repo.GetByID<receipt_detail_history>(guid);
					if(receiptDetailHistory != null) {
						// The old quantity is captured only here, on first load and before any
						// update changes RECEIVED_QTY, with null counted as 0. CheckDetailExist
						// triggers this load, so CheckReceivedQtyIsChange sees the real value.
						originalReceivedQty = receiptDetailHistory.RECEIVED_QTY ?? 0;
					}
				}
				return receiptDetailHistory;
			}
		}

		putaway_detail PutawayDetail { get { return putawayDetail ?? (putawayDetail = repo.Get<putaway_detail>(x => x.FROM_GUID == guid)); } }

		putaway_task_detail TaskDetail { get { return taskDetail ?? (taskDetail = repo.Get<putaway_task_detail>(x => x.FROM_GUID == guid)); } }

		/// <summary>
		/// Keyed by the history line's lot, location, pallet and case; the lot, key-lot and
		/// SKU-location rows below are found from this row's own fields.
		/// </summary>
		inv_lot_loc_lpn_case Inv { get { return inv ?? (inv = repo.GetByID<inv_lot_loc_lpn_case>(ReceiptDetailHistory.LOT, ReceiptDetailHistory.LOC, ReceiptDetailHistory.LPN_ID, ReceiptDetailHistory.CASE_ID)); } }

		inv_lot InvLot { get { return invLot ?? (invLot = repo.GetByID<inv_lot>(Inv.LOT)); } }

		inv_key_lot InvKeyLot { get { return invKeyLot ?? (invKeyLot = repo.GetByID<inv_key_lot>(Inv.KEY_LOT)); } }

		inv_sku_loc InvSkuLoc { get { return invSkuLoc ?? (invSkuLoc = repo.GetByID<inv_sku_loc>(Inv.OWNER_ID, Inv.SKU_ID, Inv.LOC)); } }

		lpn Lpn { get { return lpn ?? (lpn = repo.GetByID<lpn>(ReceiptDetailHistory.LPN_ID)); } }

		/// <summary>
		/// Statuses are computed from the adjusted totals, so they must follow the cancel and
		/// allocate steps.
		/// </summary>
		public void Execute() {
			CheckDetailExist();
			CheckInvExist();
			CheckReceivedQtyMoreZero();
			CheckReceivedQtyIsChange();
			CheckIsPutawayComplete();
			CheckIsPosting();
			CheckReceivingRule();
			CancelOriginalQty();
			AllocateNewQty();
			UpdateReceiptStatus();
			UpdateReceiptProcess();
			InsertInvTrans();
			RecordLog();
		}

		/// <summary>
		/// With AllocateNewQty this applies new minus old to every counter: with old 10 and new 7,
		/// each ends 3 lower. Putaway quantities move with received ones because the line must
		/// already be fully put away.
		/// </summary>
		void CancelOriginalQty() {
			Receipt.TOTAL_PUTAWAY_QTY -= originalReceivedQty;
			Receipt.TOTAL_RECEIVED_QTY -= originalReceivedQty;

			ReceiptDetail.RECEIVED_QTY -= originalReceivedQty;

			ReceiptDetailHistory.RECEIVED_QTY -= originalReceivedQty;

			PutawayDetail.RECEIVED_QTY -= originalReceivedQty;
			PutawayDetail.PUTAWAY_QTY -= originalReceivedQty;

			TaskDetail.PUTAWAY_QTY -= originalReceivedQty;

			Inv.INV_QTY -= originalReceivedQty;
			InvLot.INV_QTY -= originalReceivedQty;
			InvKeyLot.INV_QTY -= originalReceivedQty;
			InvSkuLoc.INV_QTY -= originalReceivedQty;
			Lpn.INV_QTY -= originalReceivedQty;
		}

		void AllocateNewQty() {
			Receipt.TOTAL_PUTAWAY_QTY += receivedQty;
			Receipt.TOTAL_RECEIVED_QTY += receivedQty;

			ReceiptDetail.RECEIVED_QTY += receivedQty;

			ReceiptDetailHistory.RECEIVED_QTY += receivedQty;

			PutawayDetail.RECEIVED_QTY += receivedQty;

			PutawayDetail.PUTAWAY_QTY += receivedQty;

			TaskDetail.PUTAWAY_QTY += receivedQty;

			Inv.INV_QTY += receivedQty;
			InvLot.INV_QTY += receivedQty;
			InvKeyLot.INV_QTY += receivedQty;
			InvSkuLoc.INV_QTY += receivedQty;
			Lpn.INV_QTY += receivedQty;
		}

		void UpdateReceiptStatus() {
			// With 100 expected and 80 now received, the receipt drops back to PartReceived; at
			// 100 or more it is Received.
			Receipt.RECEIPT_STATUS_SC = Receipt.TOTAL_RECEIVED_QTY >= Receipt.TOTAL_EXPECTED_QTY ? ReceiptStatus.Received : ReceiptStatus.PartReceived;
			Receipt.PT_STATUS_SC = Receipt.TOTAL_PUTAWAY_QTY >= Receipt.TOTAL_EXPECTED_QTY ? PutawayStatus.Complete : PutawayStatus.Processing;
			ReceiptDetail.RECEIPT_STATUS_SC = ReceiptDetail.RECEIVED_QTY >= ReceiptDetail.EXPECTED_QTY ? ReceiptStatus.Received : ReceiptStatus.PartReceived;
		}

		void UpdateReceiptProcess() {
			var p = repo.GetByID<receipt_process>(Receipt.RECEIPT_ID);
			var list = repo.GetByQuery<receipt_process_list>(x => x.RECEIPT_ID == Receipt.RECEIPT_ID, true);
			var receiptStep = list.Find(x => x.EXECUTE_RPSTEP_SC == ReceiptStep.Receiving);
			var putawayStep = list.Find(x => x.EXECUTE_RPSTEP_SC == ReceiptStep.Putaway);
			// The receiving and putaway steps mirror the receipt statuses. A completed step is
			// stamped with the current time as its end date, and a reopened one has its end date
			// cleared.
			if(Receipt.RECEIPT_STATUS_SC == ReceiptStatus.Received) {
				receiptStep.PROCESS_STATUS = ProcessStatus.Complete;
				receiptStep.EXECUTE_E_DATE = DateTime.Now;
			} else {
				receiptStep.PROCESS_STATUS = ProcessStatus.Processing;
				receiptStep.EXECUTE_E_DATE = null;
			}
			if(Receipt.PT_STATUS_SC == PutawayStatus.Complete) {
				putawayStep.PROCESS_STATUS = ProcessStatus.Complete;
				putawayStep.EXECUTE_E_DATE = DateTime.Now;
			} else {
				putawayStep.PROCESS_STATUS = ProcessStatus.Processing;
				putawayStep.EXECUTE_E_DATE = null;
			}
			p.RECEIPT_OPERATION_FLOW = GetOperationFlowStatus(Receipt.RECEIPT_ID, p.RECEIPT_OPERATION_FLOW, list, "IN");
		}

		void CheckDetailExist() {
			if(ReceiptDetailHistory == null) {
				throw new BusinessException(C.R("收货明细不存在"));
			}
		}

		void CheckInvExist() {
			if(Inv == null) {
				throw new BusinessException(C.R("库存不存在"));
			}
		}

		void CheckReceivedQtyMoreZero() {
			if(receivedQty <= 0) {
				throw new BusinessException(C.R("收货量必须大于0"));
			}
		}

		void CheckReceivedQtyIsChange() {
			if(receivedQty == originalReceivedQty) {
				throw new BusinessException(C.R("收货量不能等于原收货量"));
			}
		}

		void CheckIsPutawayComplete() {
			if(TaskDetail == null || TaskDetail.PT_STATUS_SC != PutawayStatus.Complete) {
				throw new BusinessException(C.R("上架未完成，不允许修改"));
			}
		}

		void CheckIsPosting() {
			// TaskDetail is non-null here because CheckIsPutawayComplete already threw otherwise;
			// a sync flag of "Y" blocks the edit.
			if(TaskDetail.IS_EDI_SYNC_FLG == "Y") {
				throw new BusinessException(C.R("已执行过账，不允许修改"));
			}
		}
	}
}
