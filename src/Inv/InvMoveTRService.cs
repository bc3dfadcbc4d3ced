/*
 * Builds inbound transfer-move orders in the receiving warehouse from a move and its picks read
 * from a source warehouse's web API, and records the stock movement under transaction type TRMV.
 * Generate assembles the order and detail DTOs, which then feed Create and CreateDetails. Create
 * checks that the destination is this warehouse and that the source move has not been imported
 * already. CreateDetails builds lots and one pick per detail, keyed by LINE_ID in a dictionary
 * that Reset clears. Inventory moves only at Confirmed, when picks are moved temporarily to TO_LOC
 * and then restored.
 */
using AutoMapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Cache;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Transactions;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// Shared base for transfer moves: holds the transaction recorder passed in at construction and
    /// fixes the transaction type code to TRMV.
    /// </summary>
    public class InvMoveTRService : InvMoveServiceNew
    {
        /// <summary>
        /// Recorder used by CreateInvTrans to save move transactions.
        /// </summary>
        protected InvTransRecord invTransRecord;

        protected string TransType
        {
            get { return "TRMV"; }
        }

        /// <summary>
        /// Stores the recorder given by the caller; the rest of the service state is set up in the
        /// base class.
        /// </summary>
        public InvMoveTRService(IWmsWorkContext unity, InvTransRecord invTransRecord)
            : base(unity)
        {
            this.invTransRecord = invTransRecord;
        }
    }

    /// <summary>
    /// Receiving side of a transfer: turns a move fetched from the source warehouse into a local
    /// move order with details, picks, lots and transactions.
    /// </summary>
    public class InvMoveTRInService : InvMoveTRService
    {
        private ISkuPackService skuPackService;
        /// <summary>
        /// Filled by GeneratePicks and emptied by Reset, so picks from an earlier order are not
        /// reused.
        /// </summary>
        private Dictionary<decimal, List<inv_move_pick_detail>> pickGroupDetails; //记录新生成的拣货，key:为明细主键

        public InvMoveTRInService(IWmsWorkContext unity, InvTransRecord invTransRecord, ISkuPackService skuPackService)
            : base(unity, invTransRecord)
        {
            this.skuPackService = skuPackService;
        }

        protected override void Reset()
        {
            base.Reset();
            pickGroupDetails = new Dictionary<decimal, List<inv_move_pick_detail>>();
        }

        /// <summary>
        /// Runs the checks in order: null, then destination warehouse, then duplicates. The null
        /// check comes first because the later checks read dto fields.
        /// </summary>
        public override string Create(InvMoveEditDTO dto)
        {
            CheckSourceWhOrderExist(dto);
            CheckDestWhMatch(dto);
            CheckDestAreadyExists(dto);
            // The destination warehouse is cleared only after it has been matched to this
            // warehouse, so base.Create receives no destination warehouse.
            dto.DEST_WH_GID = null;
            return base.Create(dto);
        }

        /// <summary>
        /// Relies on newDetails from base.CreateDetails, so lots and picks must be built after it.
        /// For status New, UpdateInventory returns at once, so only the transactions are written
        /// here.
        /// </summary>
        public override void CreateDetails(List<InvMoveDetailEditDTO> dtos)
        {
            CheckSourceWhAllocated(dtos);
            base.CreateDetails(dtos);

            GenerateLot(dtos);
            Picks = GeneratePicks(newDetails);
            UpdateInventory(invTransRecord, Picks, InvMoveStatus.New);

            CreateInvTrans(invTransRecord, Picks, InvMoveStatus.New);
        }

        /// <summary>
        /// Keeps the line number set by GenerateDetails (1, 2, 3…), so GenerateLot and
        /// pickGroupDetails can match saved details to their DTOs by LINE_ID.
        /// </summary>
        protected override decimal GenerateLineId(InvMoveDetailEditDTO detailDTO)
        {
            return detailDTO.LINE_ID;
        }

        /// <summary>
        /// For each detail, the unit is replaced by the pack level that matches its UOM_ID. If the
        /// UOM is not in the pack, it falls back to the EA level, and UOM_ID and PACK_QTY are taken
        /// from the EA pack.
        /// </summary>
        protected override void SetDefault(List<InvMoveDetailEditDTO> invMoveDetails)
        {
            base.SetDefault(invMoveDetails);
            //TR发货时由于转入方需要按实物EA进行转入因此组等于EA数量
            foreach (var detail in invMoveDetails)
            {
                skuPackService.Init(detail.PACK_ID);
                pack_detail pack = skuPackService.GetPackByUom(detail.UOM_ID);
                if (pack == null)
                {
                    pack = skuPackService.EAPack;
                }
                detail.EA_UOM_ID = skuPackService.EAPack.UOM_ID;
                detail.UOM_ID = pack.UOM_ID;
                detail.PACK_QTY = pack.PACK_QTY;
            }
        }
        /// <summary>
        /// Makes one pick per saved detail. No inventory rows or common method are passed, since
        /// the overload below maps the detail itself.
        /// </summary>
        private List<inv_move_pick_detail> GeneratePicks(List<inv_move_detail> details)
        {
            var results = new List<inv_move_pick_detail>();
            foreach (var detail in details)
            {
                results.AddRange(GeneratePicks(null, invTransRecord, null, detail));
            }
            return results;
        }
        /// <summary>
        /// Maps the detail straight to one pick, with no stock lookup. If the same LINE_ID comes
        /// again, the cached list is returned and no new pick is built.
        /// </summary>
        protected override List<inv_move_pick_detail> GeneratePicks(List<vinventory> invs, InvTransRecord invTransRecord, InvCommonMethod invcommonMethod, inv_move_detail detail)
        {
            if (!pickGroupDetails.ContainsKey(detail.LINE_ID))
            {
                var pick = detail.Map<inv_move_detail, inv_move_pick_detail>();
                FillPick(pick);
                pickGroupDetails.Add(detail.LINE_ID, new List<inv_move_pick_detail>() { pick });
            }
            return pickGroupDetails[detail.LINE_ID];
        }

        /// <summary>
        /// Throws only when the whole order DTO is null.
        /// </summary>
        private void CheckSourceWhOrderExist(InvMoveEditDTO dto)
        {
            if (dto == null)
            {
                throw new BusinessException(string.Format(C.R("InvOtransferServiceNew_00006"), C.R("SOURCE_WH_GID"), C.R("MOVE_ID")));
            }
        }

        /// <summary>
        /// Rejects an empty destination warehouse, then compares it with this warehouse's GID from
        /// CommonMethod.GetWhGidNew. Both error messages name the source warehouse and its move id.
        /// </summary>
        private void CheckDestWhMatch(InvMoveEditDTO dto)
        {
            if (string.IsNullOrEmpty(dto.DEST_WH_GID))
            {
                throw new BusinessException(string.Format(C.R("InvMoveTRService_00001"), C.R("SOURCE_WH_GID"), dto.SOURCE_WH_GID, C.R("MOVE_ID"), dto.EXTERNAL_MOVE_ID2, C.R("DEST_WH_GID")));
            }
            var whGid = CommonMethod.GetWhGidNew(unity);
            if (dto.DEST_WH_GID != whGid)
            {
                throw new BusinessException(string.Format(C.R("InvMoveTRService_00002"), C.R("SOURCE_WH_GID"), dto.SOURCE_WH_GID, C.R("MOVE_ID"), dto.EXTERNAL_MOVE_ID2, C.R("DEST_WH_GID"), dto.DEST_WH_GID, whGid));
            }
        }

        private void CheckDestAreadyExists(InvMoveEditDTO dto)
        {
            // An order counts as a duplicate when it has the same source move id
            // (EXTERNAL_MOVE_ID2) and the same source warehouse.
            if (repo.GetQueryableByQuery<inv_move>(n => n.EXTERNAL_MOVE_ID2 == dto.EXTERNAL_MOVE_ID2 && n.SOURCE_WH_GID == dto.SOURCE_WH_GID, false).Any())
            {
                throw new BusinessException(string.Format(C.R("InvMoveTRService_00003"), C.R("SOURCE_WH_GID"), dto.SOURCE_WH_GID, C.R("MOVE_ID"), dto.EXTERNAL_MOVE_ID2));
            }
        }

        /// <summary>
        /// An empty detail list means the source move has no allocated picks. The message reads the
        /// order built by Create.
        /// </summary>
        private void CheckSourceWhAllocated(List<InvMoveDetailEditDTO> dtos)
        {
            if (dtos.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("InvMoveTRService_00004"), C.R("SOURCE_WH_GID"), order.SOURCE_WH_GID, C.R("MOVE_ID"), order.EXTERNAL_MOVE_ID2));
            }
        }
        /// <summary>
        /// 生成
        /// </summary>
        public Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>> Generate(TRInvMoveRequestDTO request)
        {
            InvMoveEditDTO order = null;
            List<InvMoveDetailEditDTO> details = null;
            // Client bound to the source warehouse. The move is searched with page size 1, so only
            // the first match is used.
            var proxy = new WMSWebApiServiceClient(request.SourceWhGid);
            var sourceMove = proxy.SearchInvMoves(CommonMethod.BuildSearchParameters(
                1,
                new ConditionItem()
                {
                    Field = "MOVE_ID",
                    Value = request.MoveId
                })).FirstOrDefault();
            // When the source move is not found, no picks are fetched and the result is (null,
            // empty list).
            if (sourceMove != null)
            {
                order = GenerateOrder(sourceMove, request);
                // Each source pick becomes one inbound detail. At most 9999 picks are requested.
                var sourceAllocates = proxy.SearchInvMovePicks(CommonMethod.BuildSearchParameters(
                    9999,
                    new ConditionItem()
                    {
                        Field = "MOVE_ID",
                        Value = request.MoveId
                    }));
                details = GenerateDetails(sourceAllocates);
            }
            // The detail list is never null, even when the source move is not found.
            return new Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>>(order, details ?? new List<InvMoveDetailEditDTO>());
        }

        private InvMoveEditDTO GenerateOrder(InvMoveQueryDTO move, TRInvMoveRequestDTO request)
        {
            var order = new InvMoveEditDTO();
            order.Extend(move, string.Empty, false, null,
               nameof(InvMoveEditDTO.OWNER_ID),
               nameof(InvMoveEditDTO.MOVE_MODE_SC),
               nameof(InvMoveEditDTO.MOVE_TYPE_SC),
               nameof(InvMoveEditDTO.MOVE_REASON_SC),
               nameof(InvMoveEditDTO.MOVE_REASON_DESCR),
               nameof(InvMoveEditDTO.EXTERNAL_MOVE_ID),
               nameof(InvMoveEditDTO.DEST_WH_GID)
               );
            //特殊处理整型类型
            order.MOVE_STATUS_SC = !string.IsNullOrEmpty(move.MOVE_STATUS_CODE) ? Convert.ToInt32(move.MOVE_STATUS_CODE) : Convert.ToInt32(move.MOVE_STATUS_SC);
            // The source warehouse and move id are kept as the external reference that
            // CheckDestAreadyExists looks up.
            order.SOURCE_WH_GID = request.SourceWhGid;
            order.EXTERNAL_MOVE_ID2 = request.MoveId;
            return order;
        }
        /// <summary>
        /// Details are built from the source picks rather than the source move lines. SKU and owner
        /// are then taken from the codes on each pick.
        /// </summary>
        private List<InvMoveDetailEditDTO> GenerateDetails(List<InvMovePickDetailQueryDTO> movePicks)
        {
            //拷贝的扩展字段
            var lotFields = typeof(LotAttributeEditDTO).GetProperties().Select(n => n.Name).ToArray();
            //从1开始计算行号
            decimal lineId = new decimal(1);
            return movePicks.Select(m =>
            {
                var detail = new InvMoveDetailEditDTO();
                detail.Extend(m, string.Empty, false, null,
                   nameof(InvMoveDetailEditDTO.MOVE_ID),
                   nameof(InvMoveDetailEditDTO.MOVE_LINE_NR),
                   nameof(InvMoveDetailEditDTO.EXTERNAL_MOVE_ID),
                   nameof(InvMoveDetailEditDTO.EXTERNAL_LINE_NO),
                   nameof(InvMoveDetailEditDTO.SKU_OWNER_ID),
                   nameof(InvMoveDetailEditDTO.SKU_ID));
                //处理需要转换的字段 SOURCE_WH_GID与INTRANSIT_WH_GID等都是WH内码
                detail.SKU_ID = m.SKU_CODE;
                detail.SKU_OWNER_ID = m.OWNER_CODE;
                // Line numbers follow the order of the picks. For example, three picks get LINE_ID
                // 1, 2 and 3.
                detail.LINE_ID = lineId;
                lineId += 1;
                //提取批次属性字段
                var lotAttribute = new LotAttributeEditDTO();
                foreach (var field in lotFields)
                {
                    lotAttribute.SetValue(field, m.GetValue(field));
                }
                return detail;
            }).ToList();
        }
        /// <summary>
        /// 按发货的库存重新生成库存
        /// </summary>
        private void GenerateLot(List<InvMoveDetailEditDTO> detailDtos)
        {
            // A single lot template is shared by every detail. Its receipt id is the new order's
            // MOVE_ID, and its receipt line is set again for each detail before use.
            var defaultLot = new lot_attribute()
            {
                RECEIPT_ID = order.MOVE_ID
            };
            var skuIds = detailDtos.Select(n => n.SKU_ID).Distinct().ToArray();
            var skus = ownerInfo.GetSkus(order.SKU_OWNER_ID ?? order.OWNER_ID, skuIds);
            // If any distinct SKU is not found for the owner (SKU_OWNER_ID, else OWNER_ID), the
            // method returns before any lot is set on any detail. For example, 3 SKU ids with only
            // 2 found skips every detail.
            if (skuIds.Length > skus.Count)
            {
                //存在SKU未匹配 不生成批次等
                return;
            }
            foreach (var dto in detailDtos)
            {
                defaultLot.RECEIPT_LINE_ID = dto.LINE_ID;
                var toLot = GenerateToLotAttribute(dto, defaultLot);
                // Matched by LINE_ID, which GenerateLineId keeps from the DTO. First throws if no
                // saved detail has that line.
                var currentDetail = newDetails.First(n => n.LINE_ID == dto.LINE_ID);
                if (currentDetail == null)
                {
                    throw new ArgumentNullException(C.R("InvMoveTRService_00005"));
                }
                currentDetail.KEY_LOT = toLot.KEY_LOT;
                currentDetail.LOT = toLot.LOT;
            }
        }
        /// <summary>
        /// Calls for New and other steps return without touching stock.
        /// </summary>
        protected override void UpdateInventory(InvTransRecord invTransRecord, List<inv_move_pick_detail> picks, int step, InventoryExecuteType inventoryExecuteType = InventoryExecuteType.Default)
        {
            //仅确认时更新库存
            if (step != (int)InvMoveStatus.Confirmed)
            {
                return;
            }
            // Keeps each pick's original LOC, so it can be put back after the base update has
            // moved stock to TO_LOC across warehouses (OverWH).
            Dictionary<inv_move_pick_detail, string> tosOfPicks = null;
            if (step == (int)InvMoveStatus.Confirmed)
            {
                //移到目的货位
                tosOfPicks = picks.ToDictionary(n => n, n => n.LOC);
                foreach (var pick in picks)
                {
                    pick.LOC = pick.TO_LOC;
                }
            }
            base.UpdateInventory(invTransRecord, picks, step, InventoryExecuteType.OverWH);
            if (step == (int)InvMoveStatus.Confirmed)
            {
                //还原点货位用于产生移动事务记录源货位
                foreach (var pick in picks)
                {
                    // Restores the source location read from the dictionary filled before the
                    // move.
                    pick.LOC = tosOfPicks[pick];
                }
            }
        }

        /// <summary>
        /// At step New, transactions use OverWH, and each pick's TO_LOC is set to its LOC for the
        /// save and then restored. Other steps keep the real TO_LOC and use Default.
        /// </summary>
        protected override void CreateInvTrans(InvTransRecord invTransRecord, List<inv_move_pick_detail> picks, int step)
        {
            var exeType = InventoryExecuteType.Default;
            if (step == (int)InvMoveStatus.New)
            {
                exeType = InventoryExecuteType.OverWH;
            }
            //保存先取消之前移位方法添加的事务
            string to = null;
            foreach (var pick in picks)
            {
                if (step == (int)InvMoveStatus.New)
                {
                    to = pick.TO_LOC;
                    pick.TO_LOC = pick.LOC;
                }

                // A null MOVE_QTY is recorded as 0.
                invTransRecord.SaveMoveInvTrans(unity, unitofWork, pick, pick.MOVE_QTY ?? 0, unitofWorkWrap, TransType, exeType);
                if (step == (int)InvMoveStatus.New)
                {
                    pick.TO_LOC = to;
                }
            }
        }
        /// <summary>
        /// Gets or creates the lot for the detail under TRMV in the current warehouse, seeded with
        /// the shared receipt template.
        /// </summary>
        private lot_attribute GenerateToLotAttribute(InvMoveDetailEditDTO detail, lot_attribute defaultLot)
        {
            return CommonMethod.GetOrGenerateLot(detail,
                SCM.WMS7.DTO.Enum.TransType.TRMV,
                string.Empty,
                CommonMethod.GetWh(unity),
                unity,
                false,
                true,
                true,
                true,
                defaultLot);
        }
    }
}
