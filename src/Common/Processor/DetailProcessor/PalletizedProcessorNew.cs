/*
 * Records the palletizing (码盘) of one inbound receipt detail. The caller supplies edit DTOs
 * through SetProcessData and may supply lot info through SetLotAttributeInfo. Process then checks
 * the order and detail status, the presence of data, the LPN ids and LPN inventory before Save
 * runs. Save merges lot attributes, maps the DTOs to receipt_detail_lpn rows, assigns missing
 * LINE_IDs and inserts the rows plus any LPNs not found, then exposes the inserted rows through
 * Data. UpdateDetailInfo and UpdateDetailStatus use Data to raise the detail's palletized quantity
 * and status, and the GenerateRDL overloads build one-row DTO lists from the current Detail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.Processor.DetailProcessor
{
    public class PalletizedProcessorNew : InboundDetailAbstractProcessor, IAssignData<ReceiptDetailLpnEditDTO>
    {
        /// <summary>
        /// Distinct LPN ids from processData, set in Process and cleared by Reset; both the LPN
        /// checks and SaveLpns read it.
        /// </summary>
        private List<string> lpnIds;
        private BaseService fillService;
        private readonly ITemporaryInsertData<lpn> lpnInsertData;
        private List<lpn> lpns;

        /// <summary>
        /// 入库数据
        /// </summary>
        private List<ReceiptDetailLpnEditDTO> processData;


        /// <summary>
        /// Loads LPNs for lpnIds once per run and caches them; Reset clears the cache so the next
        /// run reloads.
        /// </summary>
        private List<lpn> Lpns => lpns ?? (lpns = GetLpn(lpnIds));

        public PalletizedProcessorNew(IWmsWorkContext unity, BaseService fillService, ITemporaryInsertData<lpn> lpnInsertData) : base(unity)
        {
            this.fillService = fillService;
            this.lpnInsertData = lpnInsertData;
        }

        public override string Description => "码盘";
        public override int Step => ReceiptStep.Palletized;
        private List<receipt_detail_lpn> data;

        public List<receipt_detail_lpn> Data
        {
            // With nothing saved the getter returns a new empty list without storing it, so sums
            // over Data come to 0.
            get => data ?? new List<receipt_detail_lpn>();
            private set => data = value;
        }


        private LotAttributeInfo lotInfo;
        /// <summary>
        /// Nullable cache so AllOrderProcess is scanned at most once per instance.
        /// </summary>
        private bool? hasPalletizedFlow;

        /// <summary>
        /// 是否存在码盘流程
        /// </summary>
        public bool HasPalletizedFlow
        {
            get
            {
                if (!hasPalletizedFlow.HasValue)
                {
                    hasPalletizedFlow = AllOrderProcess.Any(n => n.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized);
                }
                return hasPalletizedFlow.Value;
            }
        }



        protected override void Reset()
        {
            base.Reset();
            // Clears LPN state so a reused processor does not check a new batch against the
            // previous batch's LPNs.
            lpnIds = null;
            lpns = null;
        }

        protected override int GetProcessStatus()
        {
            // Processing only when both quantities are present and palletized is below expected,
            // e.g. 3 of 10; a null on either side gives Complete.
            if (Detail.PALLETIZED_QTY < Detail.EXPECTED_QTY && Detail.PALLETIZED_QTY != null && Detail.EXPECTED_QTY != null)
            {
                return ProcessStatus.Processing;
            }
            return ProcessStatus.Complete;
        }

        public List<ReceiptDetailLpnEditDTO> GenerateRDL(decimal qty, InvKeyDTO invKey)
        {
            if (Detail == null)
            {
                return new List<ReceiptDetailLpnEditDTO>();
            }
            // Builds the row from Detail with no lot and DataNull.TheNull as line id; LPN_ID is
            // then set even when invKey is null, leaving it null.
            var rdl = _inboundfunction.GenerateReceiptDetailLpn(Detail, null, qty, DataNull.TheNull);

            rdl.LPN_ID = invKey?.LPN_ID;
            // 赋值invkey
            if (invKey != null)
            {
                // CASE_ID and LOC replace the generated values only when non-empty.
                if (!string.IsNullOrEmpty(invKey.CASE_ID))
                {
                    rdl.CASE_ID = invKey.CASE_ID;
                }
                if (!string.IsNullOrEmpty(invKey.LOC))
                {
                    rdl.LOC = invKey.LOC;
                }
            }
            return new List<ReceiptDetailLpnEditDTO>() { rdl };
        }

        protected override void Process()
        {
            // With IsForward false, CheckReceiptStatus also runs its status switch, which rejects
            // details already Palletized (unless allowed), Putaway or Closed.
            SetIsForward(false);
            CheckExist();
            CheckReceiptStatus();
            CheckHasProcessData();
            // Distinct so an LPN used on several rows is counted once, which the count comparison
            // in SaveLpns relies on.
            lpnIds = processData.Select(n => n.LPN_ID).Distinct().ToList();
            CheckLpnRequired();
            // First read of Lpns here fills the cache that SaveLpns later uses.
            CheckLpnInv();
            Save();
        }


        private void Save()
        {
            // Lot attributes are merged into processData before mapping so the mapped rows carry
            // them.
            SetLotAttributeInfo();

            var details = WmsAutoMapper.Mapper.Map<List<ReceiptDetailLpnEditDTO>, List<receipt_detail_lpn>>(processData);

            // 批量生成LINE_ID
            var emptyLineIdRdls = details.Where(n => string.IsNullOrEmpty(n.LINE_ID)).ToList();
            if (emptyLineIdRdls.Count > 0)
            {
                // One GetNextNum call covers all blank rows; e.g. 3 blank rows get the 3 returned
                // numbers in list order.
                var lineIds = _nextNumGenProvide.GetNextNum("RECEIPT_DETAIL_LPN", emptyLineIdRdls.Count);
                for (int i = 0; i < emptyLineIdRdls.Count; i++)
                {
                    emptyLineIdRdls[i].LINE_ID = lineIds[i];
                }
            }

            foreach (var rdl in details)
            {
                // Every inserted row starts with MATCH_STATUS and PALLET_STATUS set to 10.
                rdl.MATCH_STATUS = 10;
                rdl.PALLET_STATUS = 10;
                rdl.ConvertNULL(true);
                fillService.AutoFillModelData(rdl);
            }

            _unitofWorkWrap.Insert(details);

            // Runs after the rows are queued and relies on the Lpns cache loaded during the
            // checks.
            SaveLpns(details);

            // Data is set only after the inserts, and UpdateDetailInfo sums PALLETIZED_QTY from
            // it.
            Data = details;
        }

        /// <summary>
        /// 补全批次属性
        /// </summary>
        private void SetLotAttributeInfo()
        {
            LotAttributeEditDTO lotAttributeEditDTO = BuildLotArribute();
            if (lotAttributeEditDTO == null)
            {
                return;
            }

            foreach (var dto in processData)
            {
                dto.Extend(lotAttributeEditDTO);
            }
        }

        /// <summary>
        /// 构造批次属性
        /// </summary>
        /// <returns></returns>
        private LotAttributeEditDTO BuildLotArribute()
        {
            // 如果外部传入的参数指定了不使用任何批次
            if (lotInfo != null)
            {
                // Returning null makes SetLotAttributeInfo skip merging entirely; this happens
                // when no lot is wanted or when a full lot is expected but none was given.
                if (lotInfo.NoUsedLot)
                {
                    return null;
                }

                if (!lotInfo.OnlyPartLot && lotInfo.Lot == null)
                {
                    return null;
                }
            }

            // 如果指定了没有使用批次或是需要根据收货明细lot部分赋值
            if (lotInfo == null || lotInfo.OnlyPartLot)
            {
                // With no lotInfo or a partial lot, the detail's own lot is the base and
                // lotInfo.Lot is overlaid onto it with Extend.
                var lot = AutoMapperTool.Map<receipt_detail_lot, LotAttributeEditDTO>(DetailLot);
                // 排除null
                if (lotInfo != null)
                {
                    lot.Extend(lotInfo.Lot);
                }
                return lot;
            }
            else
            {
                // A full lot from lotInfo is used as given.
                return lotInfo.Lot;
            }
        }

        private void CheckHasProcessData()
        {
            if (!processData.Any())
            {
                // An empty process list stops the run before any LPN work.
                throw new BusinessException(C.R("没有可码盘的数据"));
            }
        }


        private void CheckLpnRequired()
        {
            // Each id is tested after GetRealString; any empty result rejects the whole batch.
            if (lpnIds.Any(n => string.IsNullOrEmpty(n.GetRealString())))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("LPN_ID")));
            }
        }

        private void CheckLpnInv()
        {
            // Any LPN with positive INV_QTY blocks palletizing, and all such ids are listed in one
            // message.
            var lockedLpnIds = Lpns.Where(n => n.INV_QTY > 0).Select(n => n.LPN_ID).ToList();
            if (lockedLpnIds.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]库存不为0"), C.R("LPN_ID"), lockedLpnIds.Plain()));
            }
        }

        public override void Cancel()
        {
            // This step offers no cancel; calling it always throws.
            throw new NotSupportedException();
        }

        private List<lpn> GetLpn(List<string> lpnIds)
        {
            if (lpnIds == null || !lpnIds.Any())
            {
                return new List<lpn>();
            }
            // Merges stored LPNs with ones pending in lpnInsertData, so LPNs queued earlier in the
            // same work count as existing.
            List<lpn> lpns = _repo.GetByIDs<lpn>(n => n.LPN_ID, lpnIds, false);
            lpns.AddRange(lpnInsertData.Query(n => lpnIds.Contains(n.LPN_ID)));
            return lpns;
        }


        private void SaveLpns(List<receipt_detail_lpn> detailLpns)
        {
            if (detailLpns == null)
            {
                return;
            }
            // When every distinct id already has an LPN there is nothing to insert.
            if (Lpns.Count == lpnIds.Count)
            {
                return;
            }

            // 找到不存在的lpn并保存
            var existLpnIds = Lpns.Select(n => n.LPN_ID).ToList();
            // Each missing id becomes a new empty LPN with INV_QTY 0, STATUS OK and IS_ACTIVE Y.
            List<lpn> insertData = lpnIds.Where(n => !existLpnIds.Contains(n)).Select(n =>
            {
                var l = new lpn
                {
                    LPN_ID = n,
                    INV_QTY = 0,
                    STATUS = "OK",
                    IS_ACTIVE = "Y",
                };
                l.AutoFillModelData(_unity);
                return l;
            }).ToList();
            _unitofWorkWrap.Insert(insertData);
        }

        /// <summary>
        /// Same steps as GenerateRDL(decimal, InvKeyDTO): no lot, DataNull.TheNull line id, LPN_ID
        /// taken from invKey.
        /// </summary>
        public List<ReceiptDetailLpnEditDTO> GenerateRDLNew(decimal qty, InvKeyDTO invKey)
        {
            if (Detail == null)
            {
                return new List<ReceiptDetailLpnEditDTO>();
            }
            var rdl = _inboundfunction.GenerateReceiptDetailLpn(Detail, null, qty, DataNull.TheNull);

            rdl.LPN_ID = invKey?.LPN_ID;
            // 赋值invkey
            if (invKey != null)
            {
                if (!string.IsNullOrEmpty(invKey.CASE_ID))
                {
                    rdl.CASE_ID = invKey.CASE_ID;
                }
                if (!string.IsNullOrEmpty(invKey.LOC))
                {
                    rdl.LOC = invKey.LOC;
                }
            }
            return new List<ReceiptDetailLpnEditDTO>() { rdl };
        }

        /// <summary>
        /// Returns null rather than an empty list when there is no Detail. Unlike the other
        /// overloads it passes DetailLot and lineId, and each optional argument overrides the
        /// generated row only when given or non-empty.
        /// </summary>
        public List<ReceiptDetailLpnEditDTO> GenerateRDL(decimal? qty = null, string lpnId = null, string caseId = null, string locId = null, ReceivingSkuDTO receivingSkuDto = null, string lineId = null)
        {
            if (Detail == null)
            {
                return null;
            }
            var rdl = _inboundfunction.GenerateReceiptDetailLpn(Detail, DetailLot, qty, lineId);
            if (qty != null)
            {
                rdl.PALLETIZED_QTY = qty.Value;
            }
            if (!string.IsNullOrEmpty(lpnId))
            {
                rdl.LPN_ID = lpnId;
            }
            if (!string.IsNullOrEmpty(caseId))
            {
                rdl.CASE_ID = caseId;
            }
            if (!string.IsNullOrEmpty(locId))
            {
                rdl.LOC = locId;
            }
            receivingSkuDto = receivingSkuDto ?? new ReceivingSkuDTO();
            if (!string.IsNullOrEmpty(receivingSkuDto.PackId))
            {
                rdl.PACK_ID = receivingSkuDto.PackId;
            }
            if (!string.IsNullOrEmpty(receivingSkuDto.UomId))
            {
                rdl.UOM_ID = receivingSkuDto.UomId;
            }

            // PACK_QTY is replaced only by a positive value, so 0 keeps the generated one.
            if (receivingSkuDto.PackQty > 0)
            {
                rdl.PACK_QTY = receivingSkuDto.PackQty;
            }
            return new List<ReceiptDetailLpnEditDTO>() { rdl };
        }

        public void SetLotAttributeInfo(LotAttributeInfo lotInfo)
        {
            // Stored for BuildLotArribute, which Save calls through SetLotAttributeInfo().
            this.lotInfo = lotInfo;
            if (lotInfo != null && lotInfo.Lot == null)
            {
                lotInfo = null;
            }
        }

        protected override void UpdateDetailInfo()
        {
            // Adds this run's total to the detail; e.g. 4 already palletized plus rows of 3 and 2
            // gives 9.
            Detail.PALLETIZED_QTY = Detail.PALLETIZED_QTY + Data.Sum(n => n.PALLETIZED_QTY);
        }

        protected override void UpdateReceiptInfo()
        {

        }

        public override void DoSomethingAftherReceipt()
        {

        }

        public void SetProcessData(List<ReceiptDetailLpnEditDTO> processData)
        {
            this.processData = processData;
        }

        private void CheckReceiptStatus()
        {
            string exceptionMessage = null;

            // 如果不是忽略状态检查
            if (!IsProcessIgnoreStatus)
            {
                // A closed or cancelled order is rejected before the step check unless status
                // checks are ignored.
                if (Order.RECEIPT_STATUS_SC == CommonStatus.Closed || Order.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
                {
                    throw new BusinessException(C.R("Processor_DetailProcessor_000003"));
                }

                try
                {
                    // Any failure is rethrown as BusinessException carrying only the original
                    // message.
                    _inboundfunction.CheckReceiptStatus(_unity, Detail.RECEIPT_ID, Step, IsForward, AllOrderProcess);
                }
                catch (Exception ex)
                {
                    throw new BusinessException(ex.Message);
                }
            }

            if (IsForward)
            {
                return;
            }
            // 撤销
            switch (Detail.RECEIPT_STATUS_SC)
            {
                case ReceiptStatus.Palletized:
                    // 检查是否能撤销
                    var setting = CacheOwnerInfo.GetOwnerWorkSetting(Detail.OWNER_ID, "SYS-10030");
                    // A detail already Palletized passes only when owner setting SYS-10030 has a
                    // value other than N.
                    if (setting == null || string.IsNullOrEmpty(setting.VALUE) || setting.VALUE == "N")
                    {
                        // Messages are joined with ';' and thrown together below.
                        exceptionMessage += $"{C.R("Processor_DetailProcessor_000004")};";
                    }
                    break;
                case ReceiptStatus.Putaway:
                    exceptionMessage += $"{C.R("Processor_DetailProcessor_000005")};";
                    break;
                case ReceiptStatus.Closed:
                    exceptionMessage += $"{C.R("Processor_DetailProcessor_000006")};";
                    break;
            }

            // 是否有异常信息？
            if (!string.IsNullOrEmpty(exceptionMessage))
            {
                throw new BusinessException(exceptionMessage);
            }
        }

        protected override void UpdateDetailStatus()
        {
            // Status is changed only when the step manager accepts the current status; then e.g. 9
            // of 10 gives PartPalletized and 10 of 10 gives Palletized.
            if (!_stepManager.HasPartStausOrBeforeStep(Detail.RECEIPT_STATUS_SC))
            {
                return;
            }
            if (Detail.EXPECTED_QTY > Detail.PALLETIZED_QTY)
            {
                Detail.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
            }
            else
            {
                Detail.RECEIPT_STATUS_SC = ReceiptStatus.Palletized;
            }
        }


        protected override void UpdateQtyWithSql()
        {

        }
    }

}
