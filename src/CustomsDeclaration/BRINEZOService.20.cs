/*
 * Moves part of the stock on existing LPNs onto a new LPN by splitting the receipt and QC records
 * and booking a confirmed inventory move. LpnInventorySplit validates the input, then takes one
 * receipt ID at a time. For each receipt it registers the ID in a receipt-data cache, lowers the
 * matching receipt detail history row and inserts a copy that carries the split quantity on the
 * new LPN. When the receipt's order process has any QC mode on, it does the same for the completed
 * QC detail and QC detail history rows, linking the new history row to the new QC line number. It
 * then groups the receipts by owner, creates one confirmed move per owner from the old LPNs to the
 * new one, and commits once at the end.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.BRINEZO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService : AppServiceBase
    {
        /// <summary>
        /// 校验拆分交易批次库存参数
        /// </summary>
        /// <param name="datas">交易批次库存</param>
        private void CheckLpnInventorySplit(List<LpnInventorySplitDTO> datas)
        {
            // A null list is rejected, but an empty list passes every check and the split then has
            // no rows to process.
            if (datas == null)
                throw new BusinessException(C.R("数据不能为空"));
            if (datas.Any(a => string.IsNullOrWhiteSpace(a.LPN_ID)))
                throw new BusinessException(C.R("LPN_ID") + C.R("IS_NOT_NULL"));
            if (datas.Any(a => string.IsNullOrWhiteSpace(a.SKU_ID)))
                throw new BusinessException(C.R("SKU_ID") + C.R("IS_NOT_NULL"));
            if (datas.Any(a => string.IsNullOrWhiteSpace(a.CASE_ID)))
                throw new BusinessException(C.R("CASE_ID") + C.R("IS_NOT_NULL"));
            if (datas.Any(a => string.IsNullOrWhiteSpace(a.LOT)))
                throw new BusinessException(C.R("LOT") + C.R("IS_NOT_NULL"));
            if (datas.Any(a => string.IsNullOrWhiteSpace(a.LOC)))
                throw new BusinessException(C.R("LOC") + C.R("IS_NOT_NULL"));
            if (datas.Any(a => string.IsNullOrWhiteSpace(a.RECEIPT_ID)))
                throw new BusinessException(C.R("RECEIPT_ID") + C.R("IS_NOT_NULL"));
            // Zero and negative split quantities are rejected here, and the message reuses the
            // not-null resource text.
            if (datas.Any(a => a.SPLIT_QTY <= 0))
                throw new BusinessException(C.R("拆分数量") + C.R("IS_NOT_NULL"));
        }

        /// <summary>
        /// 拆分交易批次库存到新LPN
        /// </summary>
        /// <param name="newLpnId">新LPN</param>
        /// <param name="datas">交易批次库存</param>
        public void LpnInventorySplit(string newLpnId, List<LpnInventorySplitDTO> datas)
        {
            // Validation must run first, because the grouping and lookups below read every field
            // checked there.
            CheckLpnInventorySplit(datas);

            // One cache instance serves all groups, and each group registers its receipt ID before
            // its rows are read.
            var cacheReceiptData = this.Unity.Resolve<CacheReceiptRelatedData>();
            foreach (var data in datas.GroupBy(g => g.RECEIPT_ID))
            {
                cacheReceiptData.Register(data.Key);

                #region 收货明细
                // Each item must match a receipt detail history row on SKU, LPN, case and
                // location, skipping rows whose IS_EDI_SYNC_FLG is "Y". The first match is used.
                foreach (var item in data)
                {
                    //收货明细的扫描ID不要带出出新批次库存
                    var rdh = cacheReceiptData.GetRDHs().Where(w => w.IS_EDI_SYNC_FLG != "Y"
                    && w.SKU_ID == item.SKU_ID
                    && w.LPN_ID == item.LPN_ID
                    && w.CASE_ID == item.CASE_ID
                    && w.LOC == item.LOC).FirstOrDefault();
                    // Throwing here ends the call before the Commit at the end is reached.
                    if (rdh == null)
                    {
                        throw new BusinessException("未查询到收货明细," + item.SKU_ID + "," + item.LPN_ID);
                    }
                    // Lowers RECEIVED_QTY on the matched row and inserts the new row on newLpnId.
                    this.AddNewRdHData(rdh, item.SPLIT_QTY, newLpnId);
                }
                #endregion

                #region 如果启用质检
                // Any one of the three QC flags being "Y" is enough to split the QC records as
                // well.
                if (cacheReceiptData.GetOrderProcess().IS_RECEIPT_QC == "Y" || cacheReceiptData.GetOrderProcess().IS_RECEIPT_PREQC == "Y" || cacheReceiptData.GetOrderProcess().IS_RECEIPT_PTQC == "Y")
                {
                    // Only QC detail rows in Complete status are matched, on the same four keys as
                    // the receipt rows.
                    foreach (var item in data)
                    {
                        //质检明细有保留原来的扫描ID,所以要新增新的批次库存扫描ID
                        var qcd = cacheReceiptData.GetQcDetail(q => true).Where(w => w.QC_STATUS_SC == QcStatus.Complete
                        && w.SKU_ID == item.SKU_ID
                        && w.LPN_ID == item.LPN_ID
                        && w.CASE_ID == item.CASE_ID
                        && w.LOC == item.LOC).FirstOrDefault();
                        if (qcd == null)
                        {
                            throw new BusinessException("未查询到质检明细," + item.SKU_ID + "," + item.LPN_ID);
                        }
                        // The new QC detail's LINE_ID is kept because the new history row must
                        // point to it.
                        var newQcd = this.AddNewQcDetailData(cacheReceiptData, qcd, item.SPLIT_QTY, newLpnId);

                        // The history row is matched on its own STATUS_SC and the same keys. It
                        // does not depend on the QC detail found above.
                        var qcdH = cacheReceiptData.GetQcDetailHistory(q => true).Where(w => w.STATUS_SC == QcStatus.Complete
                        && w.SKU_ID == item.SKU_ID
                        && w.LPN_ID == item.LPN_ID
                        && w.CASE_ID == item.CASE_ID
                        && w.LOC == item.LOC).FirstOrDefault();
                        if (qcdH == null)
                        {
                            throw new BusinessException("未查询到质检结果," + item.SKU_ID + "," + item.LPN_ID);
                        }

                        // Lowers QC_QTY on the old history row and inserts a history row on
                        // newLpnId linked to newQcd.LINE_ID.
                        this.AddNewQcDetailHistoryData(cacheReceiptData, qcdH, newQcd.LINE_ID, item.SPLIT_QTY, newLpnId);
                    }
                }
                #endregion
            }

            //创建 移出移入仓单，确认，并生成事务
            var mvSrv = this.Unity.Resolve<InvMoveServiceNew>();
            // With auto-commit off, the moves created below are not committed on their own. They
            // are committed together with the row changes by the Commit call at the end.
            mvSrv.SetAutoCommit(false);

            var receiptIds = datas.Select(s => s.RECEIPT_ID).Distinct().ToList();
            // Example: receipts R1 and R2 of owner A and R3 of owner B give two groups, so two
            // moves are created.
            var receipts = this.repo.GetByQuery<receipt>(q => receiptIds.Contains(q.RECEIPT_ID), true, true);
            foreach (var item in receipts.GroupBy(g => g.OWNER_ID))
            {
                // Each move gets only the split rows whose receipt belongs to this owner.
                // SKU_OWNER_ID comes from the first receipt in the group.
                var nowReceiptIds = item.Select(s => s.RECEIPT_ID).ToList();
                var rm = new InvMoveEditDTO
                {
                    OWNER_ID = item.Key,
                    SKU_OWNER_ID = item.First().SKU_OWNER_ID,
                    MOVE_TYPE_SC = "Normal",
                    MOVE_REASON_SC = "AddMove",
                    MOVE_MODE_SC = "RFMove",
                    MOVE_STATUS_SC = InvMoveStatus.Confirmed,
                    DETAILS = datas.Where(w => nowReceiptIds.Contains(w.RECEIPT_ID)).Select(s => new InvMoveDetailEditDTO
                    {
                        OWNER_ID = item.Key,
                        SKU_OWNER_ID = item.First().SKU_OWNER_ID,
                        SKU_ID = s.SKU_ID,
                        LPN_ID = s.LPN_ID,
                        CASE_ID = s.CASE_ID,
                        LOC = s.LOC,
                        LOT = s.LOT,
                        MOVE_QTY = s.SPLIT_QTY,
                        TO_LPN_ID = newLpnId
                    }).ToList()
                };
                // Creates the move and processes it in one step with status Confirmed, moving each
                // SPLIT_QTY from its LPN to newLpnId.
                mvSrv.CreateAndOneClickProcess(rm, rm.DETAILS, rm.MOVE_STATUS_SC);
            }

            // This single commit saves the row inserts and updates and the moves together.
            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// 新增一笔收货明细
        /// </summary>
        /// <param name="data">旧数据</param>
        /// <param name="splitQty">拆分数量</param>
        /// <param name="newLpnId">新LPN号码</param>
        private receipt_detail_history AddNewRdHData(receipt_detail_history data, decimal splitQty, string newLpnId)
        {
            // Example: RECEIVED_QTY 10 with split 4 leaves 6 on the old row and 4 on the new one.
            // A split of 10 leaves 0, and a split of 12 throws.
            if (splitQty > data.RECEIVED_QTY)
            {
                throw new BusinessException("拆分数量不能大于收货数量," + data.SKU_ID + "," + data.LPN_ID);
            }
            data.RECEIVED_QTY = data.RECEIVED_QTY - splitQty;
            // Mapping to the edit DTO and back produces a new model from the already lowered row.
            // It then gets a new GUID, the split quantity and the new LPN.
            var newData = WmsAutoMapper.Mapper.Map<receipt_detail_history, ReceiptDetailHistoryEditDTO>(data);
            var model = WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO, receipt_detail_history>(newData);
            model.GUID = System.Guid.NewGuid().ToString("N");
            model.RECEIVED_QTY = splitQty;
            model.LPN_ID = newLpnId;

            UnitOfWorkWrap.Insert(model);
            return model;
        }

        /// <summary>
        /// 新增一笔质检明细
        /// </summary>
        /// <param name="data">旧数据</param>
        /// <param name="splitQty">拆分数量</param>
        /// <param name="newLpnId">新LPN号码</param>
        private qc_detail AddNewQcDetailData(CacheReceiptRelatedData relatedData, qc_detail data, decimal splitQty, string newLpnId)
        {
            // Example: EXPECTED, QC, QCD and GOOD all 10 with split 4 leave 6 each on the old
            // line. The new line gets 4 for expected, QC, QCD and good.
            data.EXPECTED_QTY = data.EXPECTED_QTY - splitQty;
            // Both flags are read before the quantities are lowered, so a good quantity reduced to
            // 0 still makes the new line good.
            var hasGood = data.GOOD_QTY > 0;
            var hasDamage = data.DAMAGE_QTY > 0;
            // QC, QCD, good and damage quantities are lowered by the split quantity when they
            // exceed it; an equal or smaller value becomes zero, while EXPECTED_QTY above is
            // always lowered and can go negative.
            data.QC_QTY = data.QC_QTY > splitQty ? data.QC_QTY - splitQty : 0;
            data.QCD_QTY = data.QCD_QTY > splitQty ? data.QCD_QTY - splitQty : 0;
            data.GOOD_QTY = data.GOOD_QTY > splitQty ? data.GOOD_QTY - splitQty : 0;
            data.DAMAGE_QTY = data.DAMAGE_QTY > splitQty ? data.DAMAGE_QTY - splitQty : 0;

            // The new line starts as a copy of the lowered old line, so any quantity not
            // overwritten below keeps the old line's value.
            var qcNewData = WmsAutoMapper.Mapper.Map<qc_detail, QcDetailEditDTO>(data);
            var newModel = WmsAutoMapper.Mapper.Map<QcDetailEditDTO, qc_detail>(qcNewData);

            newModel.EXPECTED_QTY = splitQty;
            newModel.QC_QTY = splitQty;
            newModel.QCD_QTY = splitQty;
            // The new line takes the whole split as good when the old line had good stock
            // before the reduction, otherwise as damage if it had damage, otherwise neither is set
            // from the split.
            if (hasGood)
                newModel.GOOD_QTY = splitQty;
            else if (hasDamage)
                newModel.DAMAGE_QTY = splitQty;

            // The cached QC details are combined with the stored rows of the same QC_ID, so the
            // new line number stays above lines from both sources.
            var qcdDb = relatedData.GetQcDetail(q => true).ToList();
            qcdDb.AddRange(UnitOfWorkWrap.GetByQuery<qc_detail>(q => q.QC_ID == data.QC_ID, null));

            // Example: if the highest LINE_ID found is 3, the new line gets 4. The list is never
            // empty because it includes the cached line being split.
            newModel.LINE_ID = qcdDb.Max(m => m.LINE_ID) + 1;
            newModel.LPN_ID = newLpnId;
            UnitOfWorkWrap.Insert(newModel);
            return newModel;
        }

        /// <summary>
        /// 新增一笔历史质检明细
        /// </summary>
        /// <param name="data">旧数据</param>
        /// <param name="splitQty">拆分数量</param>
        /// <param name="newLpnId">新LPN号码</param>
        private qc_detail_history AddNewQcDetailHistoryData(CacheReceiptRelatedData relatedData, qc_detail_history data, decimal qcLineId, decimal splitQty, string newLpnId)
        {
            // QC_QTY is lowered with no bound check, so a split larger than it leaves a negative
            // value on the old history row.
            data.QC_QTY = data.QC_QTY - splitQty;
            var newData = WmsAutoMapper.Mapper.Map<qc_detail_history, QcDetailHistoryEditDTO>(data);
            var newModel = WmsAutoMapper.Mapper.Map<QcDetailHistoryEditDTO, qc_detail_history>(newData);

            // QC_LINE_ID points the new history row at the QC detail line inserted for the same
            // split.
            newModel.QC_LINE_ID = qcLineId;
            newModel.QC_QTY = splitQty;
            newModel.GUID = System.Guid.NewGuid().ToString("N");
            newModel.LPN_ID = newLpnId;
            UnitOfWorkWrap.Insert(newModel);
            return newModel;
        }
    }
}
