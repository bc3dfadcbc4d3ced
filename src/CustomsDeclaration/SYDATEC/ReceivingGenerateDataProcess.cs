/*
 * Builds receipt detail history rows for receiving a quantity of one SKU against one receipt, and
 * can group them into cases. Init sets the per-call state and registers the receipt and SKU in the
 * shared related-data cache and the validation. GetProcessData then validates, spreads the
 * quantity over the SKU's open detail lines, and has the processor generate rows for each line.
 * When case splitting is on, those rows get temporary GUID case ids and are kept. A later
 * SetCaseId call replaces these ids with lot-based case numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.WebUI;

using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.Validation.Standard.Receipt;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.NextNumGen;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
	public class ReceivingGenerateDataProcess: IGenerateReceiptDetailHistoryProcess
	{
		private readonly ReceivingProcessor processor;
		protected readonly CacheReceiptRelatedData relatedData;
		private readonly ISkuPackService packInfo;
		private readonly ReceiptExistsValidation validation;

		private bool isSplitCase;
		private bool isGenInnerPack;
		private string lpnId;
		protected decimal receivedQty;

		/// <summary>
		/// Cleared by RecordCaseInfo together with storing allRdhs, so only the first
		/// SetCaseId(data) call after a split renumbers the stored rows.
		/// </summary>
		private bool isSetCaseId;
		private List<ReceiptDetailHistoryEditDTO> allRdhs;
		private SerialNumberProcess serialNumberProcess;

		private readonly UnitOfWorkWrap<scmwmsContext> unitOfWork;

		public ReceivingGenerateDataProcess(
			ReceivingProcessor processor,
			CacheReceiptRelatedData relatedData,
			ISkuPackService packInfo,
			ReceiptExistsValidation validation,
			SerialNumberProcess serialNumberProcess,
			UnitOfWorkWrap<scmwmsContext> unitOfWork)
		{
			this.processor = processor;
			this.relatedData = relatedData;
			this.unitOfWork = unitOfWork;
			this.packInfo = packInfo;
			this.validation = validation;
			this.serialNumberProcess = serialNumberProcess;
		}

		public bool IsGenerateCaseInner { get { return isGenInnerPack; } }

		/// <summary>初始化</summary>
		public virtual void Init(string receiptId, string skuId, string lpnId, bool isSplitCase, bool isGenInnerPack, decimal receivedQty)
		{
			this.lpnId = lpnId;

			this.isSplitCase = isSplitCase;
			this.isGenInnerPack = isGenInnerPack;

			this.receivedQty = receivedQty;

			// Detail lines with status Cancelled or Closed are filtered out when the SKU is
			// registered, so CalcReceivedQty and CheckHasReceivingDetails see only active lines.
			int[] invaildStatus = new int[] { SCM.WMS7.DTO.Enum.CommonStatus.Cancelled, SCM.WMS7.DTO.Enum.CommonStatus.Closed };
			relatedData.Register(receiptId, null, null, null);
			relatedData.RegisterSku(skuId, d => !invaildStatus.Contains(d.RECEIPT_STATUS_SC));
			validation.Init(receiptId);
		}

		public virtual List<ReceiptDetailHistoryEditDTO> GetProcessData()
		{
			// Validate runs first, and CheckHasReceivingDetails inside it ensures CalcReceivedQty
			// has at least one detail when it falls back to allDetails.Last().
			Validate();
			var data = CalcReceivedQty();
			return GenerateProcessData(data);
		}

		public List<ReceiptDetailHistoryEditDTO> GenerateProcessData(Dictionary<receipt_detail, decimal> data)
		{
			// 生成入库行历史
			var result = data.SelectMany(n =>
			{
				// The processor is re-initialised for each detail because GenerateRDH works on the
				// detail last passed to Init; ToList forces each Init/GenerateRDH pair to run in
				// turn.
				processor.Init(n.Key);
				return processor.GenerateRDH(n.Value, lpnId, null, null, null, null);
			}).ToList();

			// 按箱拆分
			if (isSplitCase)
			{
				// Pack levels come from the first detail's PACK_ID and apply to the rows of every
				// detail.
				var detail = data.First().Key;
				packInfo.Init(detail.PACK_ID);
				if (isGenInnerPack == true && packInfo.InnerPack == null) // 如果包装上没有内包装层级，那该物料的入库行就没有生成内包装锁
				{
					isGenInnerPack = false;
				}

				CheckHasCasePackLevel();
				CheckHasInnerPackLevel(detail.SKU_ID);
				CheckInnerPackMatchCaseLevel(detail.SKU_ID);
				CheckInnerPackIfSplitMustOne(detail.SKU_ID);
				SplitByCase(result, data);
				// Stores the split rows for SetCaseId and clears its flag; without case splitting
				// allRdhs is not set here.
				RecordCaseInfo(result);
			}
			return result;
		}

		#region 验证方法
		/// <summary> 校验（方法层面） </summary>
		protected virtual void Validate()
		{
			CheckReceivedQty();
			validation.Valid(null);
			CheckReceiptType();
			CheckPreQcDone();
			CheckHasReceivingDetails();
		}

		/// <summary> 校验入库单对应出库单类型的合法性 </summary>
		protected virtual void CheckReceiptType()
		{
			if (relatedData.GetOrder().RECEIPT_TYPE_SC.IsIn("02", "03"))
			{
				throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("入库单[{0}]类型不能是退料入库和转移入库"), relatedData.OrderId));
			}
		}

		/// <summary> 校验收货数量 </summary>
		private void CheckReceivedQty()
		{
			if (receivedQty <= 0)
			{
				throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("收货量必须大于0");
			}
		}
		#endregion
		#region 扫箱号相关

		private void RecordCaseInfo(List<ReceiptDetailHistoryEditDTO> rdhs)
		{
			isSetCaseId = false;
			allRdhs = rdhs;
		}

		/// <summary>
		/// Each row over one case is cut into full-case rows with their own GUIDs, and an exact
		/// case keeps its row with a GUID. The leftovers are then packed into shared cases when
		/// they add up to at least one case. Example with packQty 10 and rows 25 and 7: two rows of
		/// 10 are split off and 5 is left. The 5 and the 7 total 12, so the 5 plus 5 of the 7 form
		/// one case, and the remaining 2 start a second, partial case.
		/// </summary>
		private void SplitByCase(List<ReceiptDetailHistoryEditDTO> rdhs, Dictionary<receipt_detail, decimal> data)
		{
			var splittedRdhs = new List<ReceiptDetailHistoryEditDTO>();

			var packQty = packInfo.CasePack.PACK_QTY.Value;
			foreach (var rdh in rdhs)
			{
				rdh.CASE_ID = null;
				while (rdh.RECEIVED_QTY > packQty)
				{
					var newRdh = rdh.Map<ReceiptDetailHistoryEditDTO, ReceiptDetailHistoryEditDTO>();
					newRdh.RECEIVED_QTY = packQty;
					newRdh.CASE_ID = CommonMethod.GenerateGUID();

					rdh.RECEIVED_QTY = rdh.RECEIVED_QTY - newRdh.RECEIVED_QTY;
					splittedRdhs.Add(newRdh);
				}
				if (rdh.RECEIVED_QTY == packQty)
				{
					rdh.CASE_ID = CommonMethod.GenerateGUID();
				}
			}

			// Leftovers that add up to less than one case keep a null CASE_ID and stay loose.
			var remainRdhs = rdhs.Where(n => n.CASE_ID == null).ToList();
			if (remainRdhs.Sum(n => n.RECEIVED_QTY) >= packQty)
			{
				rdhs.RemoveAll(remainRdhs);

				string caseId = null;
				decimal restQty = 0;//剩余收货量
				for (int index = 0; index < remainRdhs.Count; index++)
				{
					if (restQty == 0)
					{
						//已被分组完，新建一组件
						caseId = CommonMethod.GenerateGUID();
						restQty = packQty;
					}

					var remainRdh = remainRdhs[index];

					if (remainRdh.RECEIVED_QTY < restQty)
					{
						restQty -= remainRdh.RECEIVED_QTY.Value;

						remainRdh.CASE_ID = caseId;
					}
					else if (remainRdh.RECEIVED_QTY > restQty)
					{
						var rdhTemp = remainRdh.Map<ReceiptDetailHistoryEditDTO, ReceiptDetailHistoryEditDTO>();
						rdhTemp.RECEIVED_QTY = remainRdh.RECEIVED_QTY - restQty;
						remainRdh.RECEIVED_QTY = remainRdh.RECEIVED_QTY - rdhTemp.RECEIVED_QTY;

						// The surplus is inserted just after the current row, so the next
						// iteration starts a new case with it.
						remainRdhs.Insert(index + 1, rdhTemp);
						restQty = 0;//已被分组完

						remainRdh.CASE_ID = caseId;
					}
					else
					{
						restQty = 0;//已被分组完

						remainRdh.CASE_ID = caseId;
					}
				}

				// The result order is the original rows, then the regrouped leftovers, then the
				// rows split off in the loop.
				rdhs.AddRange(remainRdhs);
			}
			rdhs.AddRange(splittedRdhs);
		}

		/// <summary>带入箱号</summary>
		public void SetCaseId(List<receipt_detail_history> data)
		{
			if (isSetCaseId == false)
			{
				isSetCaseId = true;
				SetCaseId(allRdhs, data, data.First().KEY_LOT);
			}
		}

		public void SetCaseId(List<ReceiptDetailHistoryEditDTO> rdhs, List<receipt_detail_history> data, string keyLot)
		{
			// Rows are grouped by their temporary CASE_ID (loose null rows form one group), and
			// groups with the largest total quantity come first. Each group is then paired by
			// index with one serial number.
			var caseGroup = rdhs.GroupBy(n => n.CASE_ID).OrderByDescending(n => n.Sum(m => m.RECEIVED_QTY)).Select(n => n.ToArray()).ToList();
			var count = caseGroup.Count;

			var lka = unitOfWork.GetByQuery<lot_key_attribute>(n => n.KEY_LOT == keyLot).FirstOrDefault();
			var serials = serialNumberProcess.NextNumbers(lka, typeof(lot_key_attribute).GetProperty(nameof(lot_key_attribute.KEY_LOT)), keyLot, count, typeof(lot_key_attribute).GetProperty(nameof(lot_key_attribute.LKA_UDF1)), 9999);
			// ToDictionary throws if two persisted rows share a GUID.
			var dict = data.ToDictionary(n => n.GUID, n => n);
			for (int index = 0; index < count; index++)
			{
				// The case number is the lot key followed by the serial padded to four digits,
				// e.g. lot "L1" and serial 7 give "L10007".
				var caseId = keyLot + serials[index].ToString().PadLeft(4, '0');
				foreach (var rdh in caseGroup[index])
				{
					rdh.CASE_ID = caseId;
					// Only persisted rows whose GUID matches a generated row get the new case
					// number.
					if (string.IsNullOrEmpty(rdh.GUID) == false && dict.ContainsKey(rdh.GUID))
					{
						dict[rdh.GUID].CASE_ID = caseId;
					}
				}
			}
		}
		#endregion
		/// <summary>期望数量-（已收数量+拒收数量）求数量，以及未收完的明细，如果货大于所有明细的剩余数量，那么将超量货分配到最后一条明细</summary>
		private Dictionary<receipt_detail, decimal> CalcReceivedQty()
		{
			var result = new Dictionary<receipt_detail, decimal>();
			var allDetails = relatedData.GetDetails();
			// A detail is open while its expected quantity exceeds received plus rejected; nulls
			// count as zero.
			var details = allDetails.Where(n => n.EXPECTED_QTY.GetValueOrDefault() > n.RECEIVED_QTY.GetValueOrDefault() + n.REJECTED_QTY.GetValueOrDefault()).ToList();
			decimal needLeftQty = receivedQty;
			if (needLeftQty > 0)
			{
				foreach (var detail in details)
				{
					// Example with open remainders A 5 and B 3 and receivedQty 10: A gets 5 and B
					// gets 3, leaving 2.
					decimal realQty = Math.Min(detail.EXPECTED_QTY.GetValueOrDefault() - detail.RECEIVED_QTY.GetValueOrDefault() - detail.REJECTED_QTY.GetValueOrDefault(), needLeftQty);
					if (realQty > 0)
					{
						result.Add(detail, realQty);
						needLeftQty -= realQty;
						if (needLeftQty == 0)
						{
							break;
						}
					}
				}
			}

			// The surplus goes to the last open detail, so B from the example ends with 5. If no
			// detail is open, the whole quantity goes to the last detail of all.
			if (needLeftQty > 0)
			{
				var lastDetail = details.Count > 0 ? details.Last() : allDetails.Last();// 永远指向最后一个超量货对应的入库明细
				if (result.ContainsKey(lastDetail) == false)
				{
					result.Add(lastDetail, 0);
				}
				result[lastDetail] += needLeftQty;
			}

			return result;
		}

		private void CheckHasCasePackLevel()
		{
			if (packInfo.CasePack == null)
			{
				throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("该物料[{0}]包装[{1}]未采集箱包装"), relatedData.SkuId, packInfo.PackId));
			}
		}

		private void CheckHasInnerPackLevel(string skuId)
		{
			if (isGenInnerPack && packInfo.InnerPack == null)
			{
				throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("该物料[{0}]包装[{1}]未采集内包装"), skuId, packInfo.PackId));
			}
		}

		private void CheckInnerPackMatchCaseLevel(string skuId)
		{
			if (isGenInnerPack)
			{
				// The case quantity must be a whole multiple of the inner pack: inner 4 with case
				// 12 passes, inner 5 with case 12 throws.
				if ((packInfo.InnerPack.PACK_QTY.GetValueOrDefault() > packInfo.CasePack.PACK_QTY.GetValueOrDefault()) || (packInfo.CasePack.PACK_QTY.GetValueOrDefault() % packInfo.InnerPack.PACK_QTY.GetValueOrDefault() != 0))
				{
					throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("该物料[{0}]包装[{1}]箱包装数量必须是内包装数量的整数倍"), skuId, packInfo.PackId));
				}
			}
		}

		private void CheckInnerPackIfSplitMustOne(string skuId)
		{
			if (isGenInnerPack)
			{
				// Example with case 12 and inner 4: receiving 26 leaves 2 loose, which fits in one
				// inner pack and passes. Receiving 30 leaves 6, which is more than one inner pack
				// of 4, so it throws.
				decimal LeftCaseQty = receivedQty % packInfo.CasePack.PACK_QTY.GetValueOrDefault();//要收货的数量求余箱数余数，得到不装箱数
				if (receivedQty % packInfo.InnerPack.PACK_QTY.GetValueOrDefault() != 0)
				{
					//当要收货的数量不能整除内包装量时，计算出剩余箱数，然后判断剩余数量是否在一个内包装内
					if (LeftCaseQty > packInfo.InnerPack.PACK_QTY.GetValueOrDefault())
					{
						throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("该物料[{0}]包装[{1}]存在散内包装时,一箱只能收一个"), skuId, packInfo.PackId));
					}
				}
			}
		}

		private void CheckHasReceivingDetails()
		{
			if (relatedData.GetDetails().Count == 0)
			{
				throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("该物料[{0}]没有任何入库明细"), relatedData.SkuId));
			}
		}

		private void CheckPreQcDone()
		{
			decimal preqcQty = 0;

			// For receipt types that need pre-QC, at least one detail UDF must hold an RD_UDF3
			// that parses to a positive number.
			if (IsReceiptNeedPreQc() && !relatedData.GetDetailUdfs().Any(n => !string.IsNullOrEmpty(n.RD_UDF3) && decimal.TryParse(n.RD_UDF3, out preqcQty) && preqcQty > 0))
			{
				throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("该物料[{0}]未执行初检"), relatedData.SkuId));
			}
		}

		/// <summary> 判断入库单是否需要初检 </summary>
		private bool IsReceiptNeedPreQc()
		{
			return relatedData.GetOrder().RECEIPT_TYPE_SC.IsIn("01", "99");
		}
	}
}
