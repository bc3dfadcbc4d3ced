/*
 * Moves scrap-material inventory for a shipping order by allocating and confirming matching
 * inventory move documents against an inventory snapshot that the caller supplies. A caller sets
 * EXTERNAL_MOVE_ID, MOVE_TYPES and moveInvDatas, calls CheckCanMoveDatas to load the open inv_move
 * records, and then calls Move. For each loaded move, Move registers its id with the shared
 * CacheInvMoveRelatedData, so Order, the details and the picks all refer to that move. MoveHandler
 * then turns the move's open details into pick rows, passes them to AllocateProcessor and, once
 * the move is fully allocated, to ConfirmProcessor. Quantities taken are subtracted from
 * moveInvDatas in place, so later details, later moves and CheckResidualMaterialMove see only what
 * is left.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.Platform.Common.Security;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Interface.Method;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Setting;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.InvMove;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.BRINEZO.SpecificShippingOrderToShippingServiceComponent
{
    /// <summary>
    /// 料废移动处理
    /// </summary>
    internal class WaitingMoveProcessor : AppServiceBase
    {
        /// <summary>
        /// Resolves the repository, the allocation and confirm processors and the shared
        /// related-data cache from the work context; the same relatedData instance is later handed
        /// to both processors so they work on the move registered here.
        /// </summary>
        public WaitingMoveProcessor(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            repo = unity.Resolve<CrudRepositoryBase>();
            allocationProcessor = unity.Resolve<AllocateProcessor>();
            moveConfirmProcessor = unity.Resolve<ConfirmProcessor>();
            relatedData = unity.Resolve<CacheInvMoveRelatedData>();
        }


        /// <summary>
        /// Inputs to CheckCanMoveDatas: only moves with this external id and one of these move
        /// types are loaded.
        /// </summary>
        public string EXTERNAL_MOVE_ID { get; set; }
        public List<string> MOVE_TYPES { get; set; }

        /// <summary>
        /// Inventory snapshot to allocate from; it is filtered in memory rather than queried, and
        /// its AVAILABLE_QTY values are reduced as picks are created.
        /// </summary>
        public List<vinventory> moveInvDatas { get; set; }


        private CrudRepositoryBase repo;

        private AllocateProcessor allocationProcessor;
        private ConfirmProcessor moveConfirmProcessor;
        private SysCodeSetting orderStatusSysCodeSetting;
        private CacheInvMoveRelatedData relatedData;

        /// <summary>
        /// 检查是否可以进行库存的移动单据
        /// </summary>
        /// <returns></returns>
        public bool CheckCanMoveDatas()
        {
            // Open statuses only: moves that are already fully allocated, confirmed or in any
            // other status are left out.
            var status = new List<int>() { InvMoveStatus.New, InvMoveStatus.PartAllocated, InvMoveStatus.PartConfirmed };

            // Blocks on the async query and keeps the result for Move, which therefore has to be
            // called after this method.
            this.moveDatas = repo.GetByQueryAsync<inv_move>(q =>
                q.EXTERNAL_MOVE_ID == EXTERNAL_MOVE_ID &&
                this.MOVE_TYPES.Contains(q.MOVE_TYPE_SC) &&
                status.Contains(q.MOVE_STATUS_SC)).Result;

            return this.moveDatas != null && this.moveDatas.Any();
        }
        public void Move()
        {
            LogEx.LogInfo("料废移动单[" + string.Join(",", moveDatas.Select(s => s.MOVE_ID).ToArray()) + "]进行发货处理");
            // Any exception is logged and rethrown, which stops the moves not yet processed; the
            // processors run with auto-commit turned off.
            try
            {
                foreach (var m in this.moveDatas)
                {
                    // Register must come first, because MoveHandler, Order and both processors
                    // read the move, details and picks of whichever id was registered last.
                    relatedData.Register(m.MOVE_ID);

                    MoveHandler();
                }
                LogEx.LogInfo("完成料废逻辑");
            }
            catch (Exception ex)
            {
                LogEx.LogError("料废失败:" + ex.Message);
                throw ex;
            }
        }
        /// <summary>
        /// Open moves loaded by CheckCanMoveDatas; null until that method has run.
        /// </summary>
        private List<inv_move> moveDatas;

        /// <summary>
        /// The move currently registered in relatedData, so its value changes with each iteration
        /// of Move.
        /// </summary>
        public inv_move Order
        {
            get { return this.relatedData.GetOrder(); }
        }

        /// <summary>
        /// 生成实际执行的移动明细数据
        /// </summary>
        private List<inv_move_pick_detail> GenerateInvMovePickDetails()
        {
            // Only details that are not yet fully allocated are processed; fully allocated or
            // confirmed lines get no new picks.
            List<int> detailStauts = new List<int>() { InvMoveStatus.New, InvMoveStatus.PartAllocated };
            var notAllocateDetails = this.relatedData.GetDetails().Where(w => detailStauts.Contains(w.MOVE_STATUS_SC));
            var results = new List<inv_move_pick_detail>();
            foreach (var detail in notAllocateDetails)
            {
                #region

                // Outstanding quantity for this detail, derived from its requested, allocated and
                // confirmed quantities; it is used up as inventory rows are matched below.
                var moveQty = CommonMethod.GetDecReduce(detail.MOVE_QTY, detail.MOVE_ALLOCATED_QTY, detail.MOVE_CONFIRM_QTY);

                vinventory inv = new vinventory();
                // When lot, location, LPN and case are all set, the row is pinned by those four
                // alone; otherwise owner and SKU always apply, and each other detail attribute
                // that is filled narrows the match further.
                SearchParameters invQuery;
                //有批次和库位的情况---直接按照极限条件查询
                if (!string.IsNullOrEmpty(detail.LOT) &&
                    !string.IsNullOrEmpty(detail.LOC) &&
                    !string.IsNullOrEmpty(detail.LPN_ID) &&
                    !string.IsNullOrEmpty(detail.CASE_ID))
                {
                    inv.LOT = detail.LOT;
                    inv.LOC = detail.LOC;
                    inv.LPN_ID = detail.LPN_ID;
                    inv.CASE_ID = detail.CASE_ID;
                }
                else
                {
                    inv.OWNER_ID = detail.OWNER_ID;
                    inv.SKU_ID = detail.SKU_ID;
                    if (!string.IsNullOrEmpty(detail.LOT))
                    {
                        inv.LOT = detail.LOT;
                    }
                    if (!string.IsNullOrEmpty(detail.KEY_LOT))
                    {
                        inv.KEY_LOT = detail.KEY_LOT;
                    }
                    if (!string.IsNullOrEmpty(detail.LOC))
                    {
                        inv.LOC = detail.LOC;
                    }
                    if (!string.IsNullOrEmpty(detail.LPN_ID))
                    {
                        inv.LPN_ID = detail.LPN_ID;
                    }
                    if (!string.IsNullOrEmpty(detail.CASE_ID))
                    {
                        inv.CASE_ID = detail.CASE_ID;
                    }
                    if (!string.IsNullOrEmpty(detail.EXTERNAL_LOT))
                    {
                        inv.EXTERNAL_LOT = detail.EXTERNAL_LOT;
                    }
                    if (!string.IsNullOrEmpty(detail.SKU_PROPERTY))
                    {
                        inv.SKU_PROPERTY = detail.SKU_PROPERTY;
                    }
                    // Dates are used as filters only when they are neither null nor
                    // default(DateTime).
                    if (detail.PRODUCE_DATE != null && detail.PRODUCE_DATE != new DateTime())
                    {
                        inv.PRODUCE_DATE = detail.PRODUCE_DATE;
                    }
                    if (detail.EXPIRE_DATE != null && detail.EXPIRE_DATE != new DateTime())
                    {
                        inv.EXPIRE_DATE = detail.EXPIRE_DATE;
                    }
                    if (!string.IsNullOrEmpty(detail.LOT_ATTR01))
                    {
                        inv.LOT_ATTR01 = detail.LOT_ATTR01;
                    }
                    if (!string.IsNullOrEmpty(detail.LOT_ATTR02))
                    {
                        inv.LOT_ATTR02 = detail.LOT_ATTR02;
                    }
                    if (!string.IsNullOrEmpty(detail.LOT_ATTR03))
                    {
                        inv.LOT_ATTR03 = detail.LOT_ATTR03;
                    }
                    if (!string.IsNullOrEmpty(detail.LOT_ATTR04))
                    {
                        inv.LOT_ATTR04 = detail.LOT_ATTR04;
                    }
                    if (!string.IsNullOrEmpty(detail.LOT_ATTR05))
                    {
                        inv.LOT_ATTR05 = detail.LOT_ATTR05;
                    }
                    if (!string.IsNullOrEmpty(detail.LOT_ATTR06))
                    {
                        inv.LOT_ATTR06 = detail.LOT_ATTR06;
                    }
                    if (!string.IsNullOrEmpty(detail.LOT_ATTR07))
                    {
                        inv.LOT_ATTR07 = detail.LOT_ATTR07;
                    }
                    if (!string.IsNullOrEmpty(detail.LOT_ATTR08))
                    {
                        inv.LOT_ATTR08 = detail.LOT_ATTR08;
                    }
                    if (!string.IsNullOrEmpty(detail.LOT_ATTR09))
                    {
                        inv.LOT_ATTR09 = detail.LOT_ATTR09;
                    }
                    if (!string.IsNullOrEmpty(detail.LOT_ATTR10))
                    {
                        inv.LOT_ATTR10 = detail.LOT_ATTR10;
                    }
                    if (!string.IsNullOrEmpty(detail.LOT_ATTR11))
                    {
                        inv.LOT_ATTR11 = detail.LOT_ATTR11;
                    }
                    if (!string.IsNullOrEmpty(detail.LOT_ATTR12))
                    {
                        inv.LOT_ATTR12 = detail.LOT_ATTR12;
                    }
                    if (!string.IsNullOrEmpty(detail.LOT_ATTR13))
                    {
                        inv.LOT_ATTR13 = detail.LOT_ATTR13;
                    }
                    if (!string.IsNullOrEmpty(detail.LOT_ATTR14))
                    {
                        inv.LOT_ATTR14 = detail.LOT_ATTR14;
                    }
                    if (!string.IsNullOrEmpty(detail.LOT_ATTR15))
                    {
                        inv.LOT_ATTR15 = detail.LOT_ATTR15;
                    }
                }
                // The populated fields of inv become the query conditions, and rows with no
                // available quantity are excluded, so inventory already used up by earlier picks
                // is not matched again.
                invQuery = new SearchParameters();
                invQuery.GetSqlWhereByModel<vinventory, vinventory>(inv, "");
                invQuery.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "AVAILABLE_QTY",
                    Method = QueryMethod.GreaterThan,
                    Value = 0
                });

                // Filters the in-memory snapshot; the matched rows are the same objects held in
                // moveInvDatas, so the decrements below change the snapshot itself.
                var filterInvs = this.moveInvDatas.AsQueryable().Where(invQuery.QueryModel, "").ToList();

                foreach (var invData in filterInvs)
                {
                    var pick = new inv_move_pick_detail();
                    // Starts from the detail's own values, then overrides identity, status and the
                    // location fields below.
                    pick.Extend(detail);
                    // Each pick gets a new 32-character hex id with no hyphens.
                    pick.GUID = Guid.NewGuid().ToString("N");
                    pick.MOVE_STATUS_SC = InvMoveStatus.New;
                    pick.IS_CREATE_DEVICE_TASK = Order.IS_GENERATE_DEVICE_TASK;

                    // Source lot, key lot, location, LPN and case come from the detail when given,
                    // otherwise from the matched inventory row.
                    if (string.IsNullOrEmpty(detail.LOT))
                    {
                        pick.LOT = invData.LOT;
                    }
                    else
                    {
                        pick.LOT = detail.LOT;
                    }
                    if (string.IsNullOrEmpty(detail.KEY_LOT))
                    {
                        pick.KEY_LOT = invData.KEY_LOT;
                    }
                    else
                    {
                        pick.KEY_LOT = detail.KEY_LOT;
                    }
                    if (string.IsNullOrEmpty(detail.LOC))
                    {
                        pick.LOC = invData.LOC;
                    }
                    else
                    {
                        pick.LOC = detail.LOC;
                    }
                    if (detail.LPN_ID.CheckIsNull())
                    {
                        pick.LPN_ID = invData.LPN_ID;
                    }
                    else
                    {
                        pick.LPN_ID = detail.LPN_ID;
                    }
                    if (detail.CASE_ID.CheckIsNull())
                    {
                        pick.CASE_ID = invData.CASE_ID;
                    }
                    else
                    {
                        pick.CASE_ID = detail.CASE_ID;
                    }
                    // Target location, LPN and case default to the source row's, so a detail
                    // without a target keeps the stock where it is.
                    if (string.IsNullOrEmpty(detail.TO_LOC))
                    {
                        pick.TO_LOC = invData.LOC;
                    }
                    else
                    {
                        pick.TO_LOC = detail.TO_LOC;
                    }
                    if (detail.TO_LPN_ID.CheckIsNull())
                    {
                        pick.TO_LPN_ID = invData.LPN_ID;
                    }
                    else
                    {
                        pick.TO_LPN_ID = detail.TO_LPN_ID;
                    }
                    if (detail.TO_CASE_ID.CheckIsNull())
                    {
                        pick.TO_CASE_ID = invData.CASE_ID;
                    }
                    else
                    {
                        pick.TO_CASE_ID = detail.TO_CASE_ID;
                    }

                    // Example: with 10 outstanding and matched rows of 6 and 8 available, the
                    // first pick takes 6 and zeroes that row, leaving 4; the second pick takes 4
                    // and leaves that row at 4; the loop then breaks.
                    if (moveQty >= invData.AVAILABLE_QTY)
                    {
                        pick.MOVE_QTY = invData.AVAILABLE_QTY;
                        moveQty -= invData.AVAILABLE_QTY.GetValueOrDefault();
                        invData.AVAILABLE_QTY = 0;
                    }
                    else
                    {
                        invData.AVAILABLE_QTY -= moveQty;
                        pick.MOVE_QTY = moveQty;
                        moveQty = 0;

                    }

                    pick.AutoFillModelData(Unity);

                    results.Add(pick);
                    // Stops once the detail is covered; if the snapshot runs out first, the detail
                    // simply gets fewer picks and no error is raised.
                    if (moveQty <= 0)
                    {
                        break;
                    }
                }

                #endregion
            }
            return results;
        }

        /// <summary>
        /// Works on whichever move Move registered last; the allocation and confirm processors
        /// share relatedData, so confirmation sees the picks that allocation produced.
        /// </summary>
        private void MoveHandler()
        {
            #region 分配库存

            var processData = GenerateInvMovePickDetails();

            // When no inventory matches, the snapshot and the details are logged as JSON for
            // diagnosis, and the move is skipped without allocation or error.
            if (processData == null || !processData.Any())
            {
                LogEx.LogInfo("没有可以移动的料废信息");
                LogEx.LogInfo($"当前库存信息：{this.moveInvDatas.JsonSerializer()}");
                LogEx.LogInfo($"当前移动明细：{this.relatedData.GetDetails().Map<List<inv_move_detail>, List<InvMoveDetailQueryDTO>>().JsonSerializer()}");
                return;
            }
            LogEx.LogInfo("开始移动分配");
            // Auto-commit is turned off so the processor does not commit on its own partway
            // through the moves.
            this.allocationProcessor.SetIsAutoCommit(false);
            this.allocationProcessor.SetRelatedData(this.relatedData);

            this.allocationProcessor.SetProcessData(processData);

            this.relatedData.GetPicks();
            this.allocationProcessor.Exceute(this.relatedData.OrderId);
            #endregion

            #region 确认
            // Confirmation runs only when allocation leaves the move fully Allocated, so a
            // PartAllocated move stays unconfirmed; it uses the picks read back from relatedData
            // rather than processData.
            if (this.allocationProcessor.Order.MOVE_STATUS_SC == InvMoveStatus.Allocated)
            {
                LogEx.LogInfo("开始移动确认");
                this.moveConfirmProcessor.SetIsAutoCommit(false);
                this.moveConfirmProcessor.SetRelatedData(this.relatedData);
                this.moveConfirmProcessor.SetProcessData(this.relatedData.GetPicks());
                this.moveConfirmProcessor.Exceute(this.relatedData.OrderId);
            }
            #endregion
        }

        public bool CheckResidualMaterialMove(string toloc)
        {
            // Returns true while any snapshot row at location WIP still has available quantity and
            // the target is not WIP itself; when toloc equals WIP it always returns false. Because
            // the pick generation reduces AVAILABLE_QTY in place, calling this after Move reports
            // what was left unmoved.
            return this.moveInvDatas.Any(a => a.LOC == "WIP" && a.LOC != toloc && a.AVAILABLE_QTY > 0);
        }
    }
}
