/*
 * Records the outcome of a quality check for one pallet. Init loads the QC header, its receipt and
 * the QC's details still in New status, and takes the sku from the first of them. Execute keeps
 * only that pallet's details and works in one ReadCommitted transaction: it verifies the QC,
 * writes a history row for each detail whose confirmed or skip quantity falls short of its checked
 * quantity, updates each detail, and refreshes the QC status. Init must run before Execute, since
 * every field Execute reads is set there.
 */
using SCM.WMS7.Service.Common.EFEx;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.Qc;
using SCM.WMS7.Service.WebApiProxy.ThirdParty;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.CALDEFEN
{
    public class CaldefenQcProcess
    {

        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        private qc qc;
        private receipt receipt;
        /// <summary>
        /// The QC's details in New status as Init found them; Execute narrows them to one pallet,
        /// so details already past New are not touched again.
        /// </summary>
        private List<qc_detail> qcDetails;
        /// <summary>
        /// Every history row inserted by CreateQcDetailHistory since the last Init, which starts it
        /// empty.
        /// </summary>
        private List<qc_detail_history> qcDetailHistoryList;

        /// <summary>
        /// 待检托盘
        /// </summary>
        private string lpnId;
        /// <summary>
        /// 质检单
        /// </summary>
        private string qcId;
        /// <summary>
        /// 货品id
        /// </summary>
        private string skuId;
        /// <summary>
        /// 货主id
        /// </summary>
        private string ownerId;

        private InboundFunction inboundfunction;
        
        private InboundQcService inboundQcService;

        private WHConfigQueryDTO _whModel;

        private InboundCommonMethod inboundCommonMethod;

        protected BaseService baseService;

        /// <summary>Takes the work context and the services the fields hold from it (nothing set them).</summary>
        public CaldefenQcProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            inboundfunction = unity.Resolve<InboundFunction>();
            inboundQcService = unity.Resolve<InboundQcService>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            baseService = unity.Resolve<BaseService>();
        }


        /// <summary>
        /// The edit request Init was given; its QC and pallet ids select the work, and its remark,
        /// QCD_UDF fields and result go onto each detail and history row.
        /// </summary>
        private QcDetailEditDTO dto;

        public void Init(QcDetailEditDTO _dto)
        {
            dto = _dto;
            qcId = dto.QC_ID;
            lpnId = dto.LPN_ID;
            qc = repo.GetByID<qc>(qcId);
            ownerId = qc.OWNER_ID;
            receipt = repo.GetByID<receipt>(qc.RECEIPT_ID);
            qcDetails = repo.GetByQuery<qc_detail>(x => x.QC_ID == qcId && x.QC_STATUS_SC == QcStatus.New).ToList();
            qcDetailHistoryList = new List<qc_detail_history>();

            // Null when the QC has no New details; CreateQcDetailHistory checks this single sku
            // for every detail it handles.
            skuId = qcDetails.FirstOrDefault()?.SKU_ID;
        }

        public void Execute()
        {
            // Narrows to the requested pallet; the check below runs before any transaction opens,
            // so a pallet with no New details of this QC changes nothing.
            var lpndetails = qcDetails.Where(x => x.LPN_ID == lpnId).ToList();
            if (StringHelper.IsEmpty(lpndetails))
            {
                throw new BusinessException(string.Format(C.R("CaldefenService_0001"), lpnId));
            }
            string error = string.Empty;

            // The per-detail commits inside CreateQcDetailHistory happen while this transaction is
            // open.
            using (IDbContextTransaction contextTransaction = unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    // The QC is verified first; any answer but Y aborts with the message it
                    // returned, before any detail changes.
                    var syncResult = inboundQcService.CheckQcInfo(dto.QC_ID);
                    if (syncResult.IS_OK != "Y")
                    {
                        throw new BusinessException(syncResult.ERROR_MSG);
                    }
                    CreateQcDetailHistory(lpndetails, dto.QC_RESULT_SC);
                    // Rebuilds the QC status from the updated details; a non-empty string is an
                    // error message and aborts the whole step.
                    error = inboundfunction.UpdateQcStatusNew(dto.QC_ID, false, true);
                    if (!string.IsNullOrEmpty(error))
                    {
                        throw new BusinessException(error);
                    }
                    // Both unit-of-work commits run before the database transaction commits, so
                    // their writes are made while it is still open.
                    unitOfWorkWrap.Commit();
                    unitOfWork.Commit();
                    contextTransaction.Commit();
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    // Resetting both units discards their pending changes, so the shared instances
                    // do not carry them into later work; the exception then goes back to the
                    // caller.
                    unitOfWorkWrap.Reset();
                    unitOfWork.Reset();
                    contextTransaction.Rollback();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 创建质检明细历史
        /// </summary>
        public void CreateQcDetailHistory(List<qc_detail> list, string qcResult = "DAMAGE")
        {
            // Taken once for all details; its UserID becomes QC_BY on each history row.
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
            inboundfunction.CheckSkuEnableStatu(new List<string> { skuId }, ownerId, _whModel);

            // 更新质检明细；创建质检明细历史；创建追溯
            foreach (qc_detail detail in list)
            {
                // The values before any change, kept because QCD_QTY is overwritten below and the
                // gap must be measured against the old figures.
                decimal? entryOldQty = detail.QC_QTY;
                decimal? entryOldConfirmQty = detail.QCD_QTY;
                qc_detail_history history = null;

                detail.ExtendPrefixToOtherPrefix<qc_detail, QcDetailEditDTO>(dto, "QCD_UDF", "QCD_UDF");
                detail.QCD_REMARK = dto.QCD_REMARK;
                // 实际良品数量-质检数量 <> 0， 将实际良品数量设为质检数量，差异数量转为残次记录。（质检方合格的情况下）
                if (0m < (detail.QC_QTY - detail.QCD_QTY) )
                {
                   
                    // Reached when QC_QTY exceeds QCD_QTY. With QC_QTY 10 and QCD_QTY 7, the
                    // confirmed quantity becomes 10 and GOOD_QTY rises by 3. A null in either
                    // quantity makes the comparison false, so the branch is skipped.
                    detail.QCD_QTY = entryOldQty;
                    detail.GOOD_QTY = detail.GOOD_QTY + (entryOldQty - entryOldConfirmQty);

                    // 创建质检残次
                    history = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(detail);
                    // The mapping copies the detail after the update above; QC_QTY is then set
                    // from the old checked and confirmed quantities, so the row records the gap
                    // rather than the detail's own quantity.
                    history.QC_QTY = CommonMethod.GetDecReduce(entryOldQty, entryOldConfirmQty);
                }

                // The same rule applies to the skip quantities: the confirmed and good skip
                // quantities are both raised to QC_SKIP_QTY.
                if (0m < (detail.QC_SKIP_QTY - detail.QCD_SKIP_QTY))
                {
                    var entryOldSkipConfirmQty = detail.QCD_SKIP_QTY;
                    detail.QCD_SKIP_QTY = detail.QC_SKIP_QTY;
                    detail.GOOD_SKIP_QTY = detail.QC_SKIP_QTY;

                    // Reassigns history, so when both quantities fall short only this skip-based
                    // row is inserted; each detail yields at most one row.
                    history = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(detail);
                    history.QC_QTY = CommonMethod.GetDecReduce(detail.QC_SKIP_QTY, entryOldSkipConfirmQty);
                }

                // The TO_ fields repeat the source case, lot, location and pallet, so the row
                // records a result without moving stock.
                if (history != null)
                {
                    history.TO_CASE_ID = history.CASE_ID;
                    history.TO_KEY_LOT = history.KEY_LOT;
                    history.TO_LOC = history.LOC;
                    history.TO_LOT = history.LOT;
                    history.TO_LPN_ID = history.LPN_ID;
                    history.IS_SKIP_QC = "Y";
                    history.QC_BY = loginUser.UserID;
                    history.QC_DATE = DateTime.Now;
                    history.STATUS_SC = QcStatus.Processing;
                    history.QC_RESULT_SC = qcResult;
                    history.ConvertNULL(true);
                    // 审计字段
                    baseService.AutoFillModelData(history);
                    repo.Insert(history);
                    qcDetailHistoryList.Add(history);
                }
                // The status is worked out after the quantities change, so it reflects the new
                // values.
                detail.QC_STATUS_SC = inboundCommonMethod.GetQcDetailStatus(detail.QC_ID, detail.LINE_ID, unity, detail);
                repo.Update(detail);
                // 更新明细，方法内部无Commit，因此需要手动提交明细修改
                unitOfWorkWrap.Commit();
            }
        }

        /// <summary>
        /// 构建转移DTO
        /// </summary>
        private InvTransferEditDTO BuildTransferEditDto(List<vinv_lot_loc_lpn_case> invList, string ownerId, string qcResult)
        {
            // Turns inventory rows into one QC transfer order for the owner passed in, which
            // shadows the field of the same name. Each row becomes a New detail that moves its
            // AVAILABLE_QTY from its lot, location, pallet and case to the same ones, so only the
            // sku property changes, to qcResult.
            var result = new InvTransferEditDTO
            {
                TRANSFER_TYPE_SC = "QC",
                TRANSFER_MODE_SC = "OrderTransfer",
                ORDER_FROM_SC = "FromManual",
                TRANSFER_REASON_SC = "QualityDecision",
                OWNER_ID = ownerId,
                InvTransferDetails = new List<InvTransferDetailEditDTO>()
            };

            foreach (var item in invList)
            {
                var d = new InvTransferDetailEditDTO();
                d.Extend<InvTransferDetailEditDTO, vinv_lot_loc_lpn_case>(item);

                // LOT_ fields are copied to both FROM_LOT_ and TO_LOT_, so the lot attributes stay
                // the same across the transfer.
                d.ExtendPrefixToOtherPrefix<InvTransferDetailEditDTO, vinv_lot_loc_lpn_case>(item, "LOT_", "FROM_LOT_");
                d.ExtendPrefixToOtherPrefix<InvTransferDetailEditDTO, vinv_lot_loc_lpn_case>(item, "LOT_", "TO_LOT_");
                d.TRANSFER_STATUS_SC = (int)InvTransferStatus.New;
                d.TO_SKU_ID = item.SKU_ID;
                d.TO_SKU_NAME = item.SKU_NAME;
                d.TRANSFER_QTY = item.AVAILABLE_QTY;
                d.TRANSFER_ALLOCATED_QTY = 0m;
                d.TRANSFER_CONFIRM_QTY = 0m;
                d.TO_PACK_ID = item.PACK_ID;
                d.EA_UOM_ID = item.UOM_ID;
                d.FROM_LOT = item.LOT;
                d.FROM_KEY_LOT = item.KEY_LOT;
                d.FROM_LOC = item.LOC;
                d.FROM_LPN_ID = item.LPN_ID;
                d.FROM_CASE_ID = item.CASE_ID;
                d.FROM_SKU_PROPERTY = item.SKU_PROPERTY;
                d.FROM_EXTERNAL_LOT = item.EXTERNAL_LOT;
                d.FROM_PRODUCE_DATE = item.PRODUCE_DATE;
                d.FROM_EXPIRE_DATE = item.EXPIRE_DATE;
                d.FROM_VENDOR_ID = item.VENDOR_ID;
                d.FROM_RECEIPT_DATE = item.RECEIPT_DATE;

                d.TO_LOT = item.LOT;
                d.TO_KEY_LOT = item.KEY_LOT;
                d.TO_LOC = item.LOC;
                d.TO_LPN_ID = item.LPN_ID;
                d.TO_CASE_ID = item.CASE_ID;
                d.TO_RECEIPT_DATE = item.RECEIPT_DATE;
                d.TO_SKU_PROPERTY = qcResult;
                d.TO_EXTERNAL_LOT = item.EXTERNAL_LOT;
                d.TO_PRODUCE_DATE = item.PRODUCE_DATE;
                d.TO_EXPIRE_DATE = item.EXPIRE_DATE;
                d.TO_VENDOR_ID = item.VENDOR_ID;

                result.InvTransferDetails.Add(d);
            }

            return result;
        }

    }
}
