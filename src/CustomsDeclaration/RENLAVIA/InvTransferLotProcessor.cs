/*
 * Creates and immediately confirms a stock transfer for one owner, from a request whose lines each
 * name a SKU, lot attributes 01 and 02 and a quantity. Init stores the request and options.
 * Execute then checks the lines, loads the owner's matching sku rows, and for each line finds
 * available inventory with the same SKU and lot attributes. It verifies that this inventory covers
 * the quantity and turns it into transfer detail DTOs through InvTransferServiceNew. The collected
 * details become edit DTOs, the transfer header is created and its id kept for Result, and the
 * details are then added, allocated and confirmed in one pass. A failed check throws
 * BusinessException before Create is called.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.RENLAVIA;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using static SCM.WMS7.Service.Common.ProcessorHandler;


using SCM.WMS7.Service.Inv;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.CustomsDeclaration.RENLAVIA
{
	/// <summary>
	/// 出库单，库存转移单批次转移接口 - 跨关区转移出库
	/// </summary>
	public partial class InvTransferLotProcessor
	{
		private IWmsWorkContext unity;
		private CrudRepositoryBase repo;
		private UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork;

	    /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
	    public InvTransferLotProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork)
	    {
	        this.unity = unity;
	        this.repo = repo;
	        this.unitOfWork = unitOfWork;
	        // The transfer service comes from the work context rather than the constructor
	        // arguments, and this one instance serves Generate, Create, CreateDetails, Allocate
	        // and Confirm.
	        this.invTransferService = unity.Resolve<InvTransferServiceNew>();
	    }
		private InvTransferServiceNew invTransferService;
		private CacheOwnerInfo ownerInfo;
		private RENLAVIAInvTransferDTO request;
		/// <summary>
		/// Taken straight from request.DETAILS in Init; every check and the loop in
		/// CreateAndOneKeyConfirm read this list.
		/// </summary>
		private List<RENLAVIAInvTransferDetailDTO> RequestInvTransferDetails;
		private string invTransferId;
		/// <summary>
		/// Filled by SetRelation with only the owner's sku rows whose SKU_ID appears in the
		/// request; CheckSku searches this list, so it must be loaded before the loop runs.
		/// </summary>
		private List<sku> skus;
		private InvTransferServiceOptions options;

		/// <summary>
		/// Must be called before Execute, which reads request, options and the detail list without
		/// checking that Init ran.
		/// </summary>
		public void Init(RENLAVIAInvTransferDTO request, InvTransferServiceOptions options)
		{
			this.request = request;
			this.options = options;
			this.RequestInvTransferDetails = request.DETAILS;
		}
		/// <summary>
		/// Order matters: CheckDetail rejects a null list or bad lines before SetRelation queries
		/// skus, and SetRelation must fill skus before CheckSku runs inside CreateAndOneKeyConfirm.
		/// </summary>
		public void Execute()
		{
			CheckDetail();
				SetRelation();
				CreateAndOneKeyConfirm();
		}

		private void SetRelation()
		{
			// Duplicate SKU ids across lines are collapsed, so the query's Contains list holds
			// each id once; lines for A, A and B query A and B.
			var skuIds = RequestInvTransferDetails.Select(n => n.SKU_ID).Distinct().ToList();
			skus = repo.GetQueryableByQuery<sku>(n => n.OWNER_ID == request.OWNER_ID && skuIds.Contains(n.SKU_ID)).ToList();
		}
        /// <summary>
        /// 返回转移单单号
        /// </summary>
        public string Result => invTransferId;

		private void CreateAndOneKeyConfirm()
		{
			var invTransferDto = new InvTransferDTO
			{
				ownerId = request.OWNER_ID,
				externalTransferId = request.EXTERNAL_TRANSFER_ID,
				transferModeSc = options?.TransferModeSC ?? "OrderTransfer", // 海关指定转移方式
				transferTypeSc = options?.TransferTypeSC ?? "Normal",// 海关指定库存转移类型
				transferReasonSc = options?.TransferReasonSC ?? "Optimize", // 海关指定转移原因
			};
			var invDetailDtos = new List<InvTransferDetailDTO>();
			
			foreach (var item in RequestInvTransferDetails)
			{
				// Inventory is queried before CheckSku, so a SKU unknown for this owner still
				// costs one query before it is reported.
				var invs = GetInvs(item);
				CheckSku(item.SKU_ID);
				CheckInv(item, invs);
				// Each line's own lot attributes, TRANSFER_QTY and UDF go in with its inventory,
				// and the returned details are appended so that every line ends up in one
				// transfer.
				var invDetails = invTransferService.GenerateDetailByInvs(invTransferDto, invs, null,
					new LotAttributeDTO {LOT_ATTR01 = item.LOT.LOT_ATTR01, LOT_ATTR02 = item.LOT.LOT_ATTR02},
					item.TRANSFER_QTY, item.UDF);
				invDetailDtos.AddRange(invDetails);
			}

			// Item1 is the transfer header edit DTO and Item2 the list of detail edit DTOs built
			// from all lines together with the request-level UDF.
			var tuple = GenerateByInvs(invTransferDto, request.UDF, invDetailDtos);
			LogEx.LogInfo("转移明细:" + JsonConvert.JsonSerializer(tuple.Item2));
            // Result returns null until this line has stored the id from Create.
            invTransferId = invTransferService.Create(tuple.Item1);

            // None of the following calls is passed the transfer id, so they run on the same
            // service instance right after Create and in this order: add details, allocate,
            // confirm. Status checks are switched off through the new options object.
            invTransferService.SetOptions(new InvTransferServiceOptions() { IsIgnoreStatusCheck = true });
            invTransferService.CreateDetails(tuple.Item2);
            invTransferService.Allocate();
			invTransferService.Confirm();
		}
		public Tuple<InvTransferEditDTO, List<InvTransferDetailEditDTO>> GenerateByInvs(
			InvTransferDTO order,
			UDFSettingDTO udf,
			List<InvTransferDetailDTO> details)
		{
			// Generate takes details before udf, the reverse of this method's parameter order.
			return invTransferService.Generate(order, details, udf);
		}

		private void CheckDetail()
		{
			// Only null is rejected; an empty list passes every check below because Any returns
			// false, and the loop then generates no detail lines.
			if (this.RequestInvTransferDetails == null)
			{
				throw new BusinessException("明细信息不能为空");
			}
			if (RequestInvTransferDetails.Any(a => string.IsNullOrEmpty(a.SKU_ID)))
			{
				throw new BusinessException("明细货品信息不能为空");
			}
			// Zero is rejected as well as negative quantities.
			if (RequestInvTransferDetails.Any(a => a.TRANSFER_QTY <= 0))
			{
				throw new BusinessException("明细转移数量必须大于0");
			}
			if (RequestInvTransferDetails.Any(a => string.IsNullOrEmpty(a.LOT.LOT_ATTR01)))
			{
				throw new BusinessException("明细批次属性01不能为空");
			}
			if (RequestInvTransferDetails.Any(a => string.IsNullOrEmpty(a.LOT.LOT_ATTR02)))
			{
				throw new BusinessException("明细批次属性02不能为空");
			}
		}


		private void CheckSku(string skuId)
		{
			// Matching on SKU_ID alone is enough because SetRelation already limited skus to the
			// request's owner.
			var sku = skus.FirstOrDefault(n => n.SKU_ID == skuId);
			if (sku == null)
			{
				throw new BusinessException("未查询到货品" + skuId + "信息");

			}
		}

        /// <summary>
        /// 校验库存
        /// </summary>
        /// <param name="requestDetail"></param>
        /// <param name="currentInvs"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckInv(RENLAVIAInvTransferDetailDTO requestDetail, List<vinventory> currentInvs)
		{
			if (!currentInvs.Any())
			{
				throw new BusinessException("货品" + requestDetail.SKU_ID + "未查询到库存信息");
			}

			// The line's quantity is compared with the total available over all matching rows;
			// rows of 3 and 4 allow up to 7, and a quantity of 8 throws.
			if (requestDetail.TRANSFER_QTY > currentInvs.Sum(a => a.AVAILABLE_QTY))
			{
				throw new BusinessException("货品" + requestDetail.SKU_ID + "转移量大于库存可用量");
			}
		}

		/// <summary>
		/// The owner's available stock of the line's SKU with the line's lot attributes 01 and 02.
		/// </summary>
		private List<vinventory> GetInvs(RENLAVIAInvTransferDetailDTO requestDetail)
		{
			// AVAILABLE_QTY > 0 drops exhausted rows, so CheckInv's empty check also fires when
			// matching rows exist but none has stock left.
			return repo.GetByQuery<vinventory>(x => x.OWNER_ID == request.OWNER_ID && x.SKU_ID == requestDetail.SKU_ID
				&& x.LOT_ATTR01 == requestDetail.LOT.LOT_ATTR01 && x.LOT_ATTR02 == requestDetail.LOT.LOT_ATTR02
				&& x.AVAILABLE_QTY > 0).ToList();
		}
	}
}
