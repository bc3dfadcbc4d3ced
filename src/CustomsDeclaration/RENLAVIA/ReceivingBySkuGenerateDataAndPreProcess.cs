/*
 * Receives a quantity of one SKU against a receipt, extending the default receiving data process
 * with stricter validation before receipt detail history rows are produced. Init stores the SKU
 * id, runs the base Init and then IncludeRejectedQty. Callers can also pass in UDF settings, lot
 * attribute info and an order-level ReceivingProcessor through the setters. GetProcessData
 * validates first, so history data comes back only when the quantity is positive, receiving
 * details are present and the quantity fits what the view-filtered lines still expect.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.Cache;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateInventoryHistoryProcess;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.ConvertValue;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;
using System.Linq;
using Target.LocalTransferData.Service;
using Target.LocalTransferData.Service.Common;


using static SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess.DetailProcess;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.RENLAVIA
{
	/// <summary>
	/// 操作记录数据
	/// </summary>
	public partial class ReceivingBySkuGenerateDataAndPreProcess : DefaultReceivingGenerateDataProcess, ICommandProcessor, IHasLotAttributeInfo
	{
		public ReceivingBySkuGenerateDataAndPreProcess(IWmsWorkContext unity, SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor processor, SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData) : base(unity, processor, relatedData)
		{
		}

		private CrudRepositoryBase repo;
		private CacheOwnerInfo ownerInfo;
		private LotAttributeInfo lotInfo;
		private string skuId;
		private UDFSettingDTO dudf;
		private UDFSettingDTO udf;
		private decimal arrivedQty;
		private decimal orderQty;
		private CacheReceiptRelatedData receiptRelatedData;
		private ReceivingProcessor orderProcessor;

		public override void Init(string receiptId, string skuId, decimal receivedQty, ReceivingSkuDTO receivingSkuInfo = null, InvKeyDTO receivingInvInfo = null)
		{
			this.skuId = skuId;
			// skuId is stored before base.Init runs, and IncludeRejectedQty is called after it, so
			// it works on what base.Init has set up.
			base.Init(receiptId, skuId, receivedQty, receivingSkuInfo, receivingInvInfo);
            IncludeRejectedQty();

        }

		public void SetUdf(UDFSettingDTO Udf, UDFSettingDTO detailUdf)
		{
			// The second argument is kept as dudf and the first as udf.
			dudf = detailUdf;
			udf = Udf;
		}

		public void SetLotAttributeInfo(LotAttributeInfo lotInfo)
		{
			this.lotInfo = lotInfo;
		}

		public void SetProcess(ReceivingProcessor processor)
		{
			orderProcessor = processor;
		}

		public override List<ReceiptDetailHistoryEditDTO> GetProcessData()
		{
			// Validation throws BusinessException before the base builds any data, so an invalid
			// request yields no history rows.
			Validation();
			return base.GetProcessData();
		}

		private void Validation()
		{
			// The checks run in this order and stop at the first one that throws.
			CheckReceivedQtyValid();
			CheckHasReceivingDetails();
			CheckReceivedQtyLimit();
		}

		private void CheckReceivedQtyValid()
		{
			// The message names relatedData.SkuId rather than the skuId field.
			if (this.receivedQty <= 0)
			{
				throw new BusinessException(string.Format(C.R("货品{0}收货量必须大于0"), this.relatedData.SkuId));
			}
		}

		/// <summary>
		/// 验证收货量是否大于可收货量
		/// </summary>
		private void CheckReceivedQtyLimit()
		{
			// A line's remaining receivable quantity is expected minus received minus rejected,
			// summed over the filtered lines. Expected 10, received 3 and rejected 2 leave 5, so
			// receiving 5 passes and 6 throws.
			var beyondQty = GetIncludeVFilterDetails().Sum(n => n.EXPECTED_QTY - n.RECEIVED_QTY - n.REJECTED_QTY);
			if (beyondQty < this.receivedQty)
			{
				throw new BusinessException(string.Format(C.R("该货品[{0}]收货量[{1}]大于可收货量[{2}]"), this.relatedData.SkuId, this.receivedQty, beyondQty));
			}
		}

		/// <summary>
		/// The SKU's receipt lines that the view filter set through SetDetailFilter also admits.
		/// </summary>
		private List<receipt_detail> GetIncludeVFilterDetails()
		{
			// Lines are matched by LINE_ID only, so a line absent from GetVDetails is left out of
			// the sum.
			var vLineIds = relatedData.GetVDetails().Select(n => n.LINE_ID).ToList();
			return GetDetails().Where(n => vLineIds.Contains(n.LINE_ID)).ToList();
		}

		public void Exceute()
		{
		}
	}
}
