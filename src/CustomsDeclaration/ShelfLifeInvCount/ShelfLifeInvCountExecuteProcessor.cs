/*
 * Records a counted quantity against one shelf-life count line and, when the counted lot differs
 * in attributes, adds a lot-changing transfer for it. Init stores the request. Execute first
 * checks that the source line, identified by the request's InvCountId and LineId, exists. It then
 * inserts a copy of that line as a new counted line, with the next line number, the request
 * quantity, the request lot and zero book stock, and updates the count status from the source and
 * new lines. Next it builds transfer lines from the source line's stock toward the request lot and
 * keeps only those that change a lot attribute. It adds them to the count's existing transfer, or
 * to a new one, and allocates.
 */
using Microsoft.EntityFrameworkCore.Internal;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Cache;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.QUARETOR;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ExtensionMethod;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.ShelfLifeInvCount
{
    /// <summary>
    /// 临效品盘点执行处理器
    /// </summary>
    public partial class ShelfLifeInvCountExecuteProcessor
    {
        #region "字段"

        /// <summary>
        /// 工作单元
        /// </summary>
        IWmsWorkContext unity;

        /// <summary>
        /// 基础仓储类
        /// </summary>
        private CrudRepositoryBase repo;

        /// <summary>
        /// 工作单元包装
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        /// <summary>
        /// 盘点服务
        /// </summary>
        private InvCountServiceNew invCountService;

        /// <summary>
        /// 转移服务
        /// </summary>
        private InvTransferServiceNew invTransferService;

        /// <summary>
        /// 货主信息缓存
        /// </summary>
        private CacheOwnerInfo ownerInfo;

        public ShelfLifeInvCountExecuteProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.invCountService = unity.Resolve<InvCountServiceNew>();
            this.invTransferService = unity.Resolve<InvTransferServiceNew>();
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        #endregion

        /// <summary>
        /// 请求数据
        /// </summary>
        private ShelfLifeInvCountRequestDTO request;
        private inv_count_detail sourceDetail;
        /// <summary>
        /// The source line is cached after the first load. As a result, the status change made in
        /// UpdateInvCountStatus is on the same object that CreateInvTransferAndAllocate reads
        /// later.
        /// </summary>
        private inv_count_detail SourceDetail
        {
            get
            {
                if (sourceDetail == null)
                {
                    sourceDetail = repo.GetByID<inv_count_detail>(request.InvCountId, request.LineId);
                }
                return sourceDetail;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="request"></param>
        public void Init(ShelfLifeInvCountRequestDTO request)
        {
            this.request = request;
        }

        /// <summary>
        /// 执行
        /// </summary>
        public void Execute()
        {
            CheckDetailExist();
            CreateInvCountDetail();
            CreateInvTransferAndAllocate();
        }

        #region "方法"

        /// <summary>
        /// 创建盘点单明细
        /// </summary>
        private void CreateInvCountDetail()
        {
            // The new line starts as a mapped copy of the source line, and the assignments below
            // overwrite its counting values.
            var detail = WmsAutoMapper.Mapper.Map<inv_count_detail>(SourceDetail);

            detail.LINE_ID = GetNextLineId();
            detail.INVCOUNT_STATUS_SC = InvCountStatus.Counted;
            detail.COUNT_QTY = request.Qty;
            detail.INV_QTY = 0;
            detail.INV_CASE_QTY = 0;

            // Only whole cases are counted. For example, COUNT_QTY 25 with CASE_LEVEL_QTY 10 gives
            // 2.5, which is truncated to 2.
            detail.COUNT_CASE_QTY = Math.Truncate(CommonMethod.GetDecDivide(detail.COUNT_QTY, detail.CASE_LEVEL_QTY));
            
            // With a book quantity of zero, the whole counted quantity becomes both the difference
            // and the case adjustment, and the line is flagged as both added and different.
            detail.ORIGINAL_INV_QTY = 0;
            detail.DIFF_QTY = detail.COUNT_QTY;
            detail.ADJ_CASE_QTY = detail.COUNT_CASE_QTY;
            detail.IS_ADD = YesOrNo.Y;
            detail.IS_DIFF = YesOrNo.Y;
            detail.IS_WITHOUT_OVERAGE = YesOrNoOrEmpty.E;
            // IC_DUDF3 stores the source line number as text, which ties the new line back to the
            // line it was counted from.
            detail.IC_DUDF3 = SourceDetail.LINE_ID.ToString();

            detail.COUNTED_BY = detail.ASSIGN_BY = UserContext.GetLoginUser().UserID;
            detail.COUNTED_DATE = detail.ASSIGN_DATE = DateTime.Now;

            detail.Extend(request.Lot);

            unitOfWork.Insert(detail);

            UpdateInvCountStatus(detail);
        }

        /// <summary>
        /// 更新盘点单状态
        /// </summary>
        /// <param name="detail"></param>
        private void UpdateInvCountStatus(inv_count_detail detail)
        {
            // The source line is also marked as counted, and both lines are handed to the count
            // service as the current details before UpdateInvCountStatus runs.
            SourceDetail.INVCOUNT_STATUS_SC = InvCountStatus.Counted;
            invCountService.SetParam(SourceDetail.INVCOUNT_ID, SourceDetail.INVCOUNT_DETAIL_TYPE);
            invCountService.SetNowDetails(new List<inv_count_detail>() { SourceDetail, detail });
            invCountService.UpdateInvCountStatus();
        }

        /// <summary>
        /// 创建库存转移单并生成分配
        /// </summary>
        private void CreateInvTransferAndAllocate()
        {
            var dto = new InvTransferDTO()
            {
                ownerId = SourceDetail.OWNER_ID,
                externalTransferId = SourceDetail.INVCOUNT_ID,
                transferReasonSc = "SkuProperty"
            };
            // The transfer is generated from the source line's stock toward the request lot and
            // quantity. UDF1 "InvCount" matches the TR_UDF1 filter used later to find this
            // transfer. Item1 is the header and Item2 holds the lines.
            var invTransferModel = invTransferService.GenerateByInvs(dto, GetInvs(), null, request.Lot, new UDFSettingDTO() { UDF1 = "InvCount" }, request.Qty);

            LogEx.LogInfo($"转移明细:{JsonEx.JsonConvert.JsonSerializer(invTransferModel.Item2)}");

            // If no generated line changes a lot attribute, no transfer is created or allocated,
            // but the count line inserted above still stays.
            var invTransferDetail = FilterInvTransferDetail(invTransferModel.Item2);
            if (invTransferDetail == null || !invTransferDetail.Any())
            {
                LogEx.LogInfo("无批次差异");
                return;
            }

            // Each count has one transfer: a later line reuses the transfer already linked to the
            // count instead of creating another.
            var invTransfer = repo.Get<inv_transfer>(x => x.EXTERNAL_TRANSFER_ID == SourceDetail.INVCOUNT_ID && x.TR_UDF1 == "InvCount");
            if (invTransfer != null)
            {
                invTransferService.Init(invTransfer.TRANSFER_ID);
            }
            else
            {
                invTransferService.Create(invTransferModel.Item1);
            }
            // This option is set after either Init or Create, so it applies to both the reused and
            // the new transfer before details are added and allocated.
            invTransferService.SetOptions(new InvTransferServiceOptions() { IsIgnoreStatusCheck = true });
            invTransferService.CreateDetails(invTransferDetail);
            invTransferService.Allocate();
        }

        /// <summary>
        /// The stock of the source count line: its owner, SKU, location, lot, LPN and case.
        /// </summary>
        private List<vinventory> GetInvs()
        {
            var d = SourceDetail;
            // The query matches on all six fields and returns an empty list if no stock matches.
            return repo.GetByQuery<vinventory>(x => x.OWNER_ID == d.OWNER_ID && x.SKU_ID == d.SKU_ID && x.LOC == d.LOC && x.LOT == d.LOT && x.LPN_ID == d.LPN_ID && x.CASE_ID == d.CASE_ID);
        }

        /// <summary>
        /// Whether a transfer line changes any lot attribute: some FROM_x differs from its TO_x (null and empty count as
        /// equal), leaving out the stock keys LOT, KEY_LOT, LOC, LPN_ID and CASE_ID.
        /// </summary>
        private static bool IsLotDiff(InvTransferDetailEditDTO x)
        {
            var keys = new[] { "LOT", "KEY_LOT", "LOC", "LPN_ID", "CASE_ID" };
            var type = typeof(InvTransferDetailEditDTO);
            // A FROM_ property with no matching TO_ property is ignored. For example, null against
            // empty counts as equal, while "A" against "B" counts as a difference.
            return type.GetProperties().Where(p => p.Name.StartsWith("FROM_") && !keys.Contains(p.Name.Substring(5))).Any(p =>
            {
                var to = type.GetProperty("TO_" + p.Name.Substring(5));
                return to != null && (p.GetValue(x)?.ToString() ?? string.Empty) != (to.GetValue(x)?.ToString() ?? string.Empty);
            });
        }

        /// <summary>
        /// 只拿批次有差异的
        /// </summary>
        /// <param name="InvTransferDetail"></param>
        /// <returns></returns>
        private List<InvTransferDetailEditDTO> FilterInvTransferDetail(List<InvTransferDetailEditDTO> InvTransferDetail)
        {
            // The kept lines stay in the order they were generated.
            var details = new List<InvTransferDetailEditDTO>();
            InvTransferDetail.ForEach(x =>
            {
                if (IsLotDiff(x))
                {
                    details.Add(x);
                }
            });

            return details;
        }

        /// <summary>
        /// 获取下一个明细序号
        /// </summary>
        /// <returns></returns>
        public decimal GetNextLineId()
        {
            // CheckDetailExist has already run, so the count has at least one line and Max has a
            // value to work from.
            var lineId = repo.GetQueryableByQuery<inv_count_detail>(x => x.INVCOUNT_ID == request.InvCountId).Max(x => x.LINE_ID) + 1;
            return lineId;
        }

        /// <summary>
        /// 检查明细是否存在
        /// </summary>
        private void CheckDetailExist()
        {
            // Every later step reads SourceDetail, so this check stops the run before anything is
            // inserted.
            if (SourceDetail == null)
                throw new BusinessException($"行号{request.LineId}明细不存在或已被删除");
        }

        #endregion
    }
}
