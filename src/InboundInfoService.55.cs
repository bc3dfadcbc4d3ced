/*
 * Edits palletized quantities on receipt LPN rows and saves actual receiving for a single receipt
 * detail line. EditPalletizedQty loads the affected detail and LPN rows, rolls each LPN quantity
 * change into its parent detail, commits once, and then writes an operation log.
 * SaveDetailReceiving resolves its own container and unit of work. It validates the receipt date,
 * quantity, line status and required process steps, then maps lot attributes into a history record
 * and runs rule checks. It then performs receiving, the LPN update, the status update and QC or
 * putaway creation inside one database transaction, and logs a failure operation whenever result
 * text is left non-empty.
 */
using FluentFTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExceptionEx.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.WebApi;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service;
using SCM.RoleManage.Service.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Basic;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.WebServiceDTO;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.ClientBasic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.Inventory;
using SCM.WMS7.Service.Common.Logic;
using SCM.WMS7.Service.Common.OutboundNew;
using SCM.WMS7.Service.Common.PutawayLoc;
using SCM.WMS7.Service.Common.Relocation;
using SCM.WMS7.Service.ConfirmUpload.Helper;
using SCM.WMS7.Service.Continuity;
using SCM.WMS7.Service.Continuity.Outbound;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Logic;
using SCM.WMS7.Service.Login;
using SCM.WMS7.Service.QueryBasic;
using SCM.WMS7.Service.Receive;
using SCM.WMS7.Service.Receiving;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.Report.LoginLog;
using SCM.WMS7.Service.Rule.ValidationRule;
using SCM.WMS7.Service.SystemSetting;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WorkLoad;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// Requires a non-empty list whose entries all belong to one receipt: the receipt id is
        /// read from the first entry, and an empty list makes First() throw. Entries are grouped by
        /// RECEIPT_LINE_ID so each parent detail line is adjusted once per group.
        /// </summary>
        public void EditPalletizedQty(IWmsWorkContext unity, List<ReceiptDetailLpnQtyEditDTO> detailLpns)
        {
            CrudRepository<receipt_detail_lpn> receiptDetailLpnRepository = unity.Resolve<CrudRepository<receipt_detail_lpn>>();
            CrudRepository<receipt_detail> receiptDetailRepository = unity.Resolve<CrudRepository<receipt_detail>>();
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            InboundFunction inboundFunction = unity.Resolve<InboundFunction>();

            //被编辑的收货单明细的LINE_ID
            var receiptDetailIds = detailLpns.GroupBy(n => n.RECEIPT_LINE_ID);
            string receiptId = detailLpns.First().RECEIPT_ID;
            // receiptLineIds are the parent detail line numbers, and lineIds are the LPN row ids
            // being edited.
            decimal[] receiptLineIds = receiptDetailIds.Select(n => n.Key).ToArray();
            string[] lineIds = detailLpns.Select(n => n.LINE_ID).ToArray();

            // The receipt is checked against the Palletized step before anything is loaded or
            // modified.
            inboundFunction.CheckReceiptStatus(unity, receiptId, ReceiptStep.Palletized);
            // Automatic change detection is turned off for the bulk edits below. The explicit
            // DetectChanges call before Commit is therefore what makes the property assignments
            // visible to the context, and the flag is not switched back on in this method.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            // Both row sets are fetched up front in two queries and filtered by receipt id, so
            // equal LINE_ID values from other receipts cannot match.
            List<receipt_detail> receiptDetails = receiptDetailRepository.GetByQuery(n => n.RECEIPT_ID == receiptId && receiptLineIds.Contains(n.LINE_ID));
            List<receipt_detail_lpn> receiptDetailLpns = receiptDetailLpnRepository.GetByQuery(n => n.RECEIPT_ID == receiptId && lineIds.Contains(n.LINE_ID));

            foreach (var receiptDetailId in receiptDetailIds)
            {
                // First() throws if a requested detail line does not exist in this receipt.
                receipt_detail detail = receiptDetails.First(n => n.LINE_ID == receiptDetailId.Key);
                // Only LPN rows whose LINE_ID appears in the current group are adjusted against
                // this detail.
                foreach (var detailLpn in receiptDetailLpns.Where(n => receiptDetailId.Any(m => m.LINE_ID == n.LINE_ID)))
                {
                    // If the same LINE_ID appears in several DTOs, only the first one is applied.
                    ReceiptDetailLpnQtyEditDTO rndto = receiptDetailId.FirstOrDefault(n => n.LINE_ID == detailLpn.LINE_ID);

                    //收货单明细码盘数量=收货单明细当前码盘数量+（码盘数量编辑后数量-原来的码盘数量）
                    detail.PALLETIZED_QTY += rndto.ACTUAL_PALLETIZED_QTY - detailLpn.PALLETIZED_QTY;

                    // This must run after the detail delta is computed, because the delta uses the
                    // old LPN quantity. For example, detail 100 with an LPN going from 20 to 25
                    // gives a detail of 105 and an LPN of 25.
                    detailLpn.PALLETIZED_QTY = rndto.ACTUAL_PALLETIZED_QTY;
                    decimal dec = -1;
                    // The weight difference is recomputed only when LOT_ATTR03 parses as a
                    // positive decimal; otherwise it keeps its prior value. For example,
                    // LOT_ATTR03 "30" with a new quantity of 25 gives 5.
                    if (!CommonMethod.CheckIsNull(detailLpn.LOT_ATTR03) && decimal.TryParse(detailLpn.LOT_ATTR03, out dec) && dec > 0)
                    {
                        detailLpn.WEIGHT_DIFFERENCE = dec - detailLpn.PALLETIZED_QTY;
                    }
                    detailLpn.IS_UPDATE_PALLET_QTY = "Y";
                    AutoFillModelData(detailLpn);
                }
                AutoFillModelData(detail);
            }
            unitOfWork.DataContext.ChangeTracker.DetectChanges();
            unitOfWork.Commit();

            // Builds the log text with one "{2}line{3}old{4}new;" segment per DTO, where the old
            // value is the DTO's PALLETIZED_QTY. For example, line L1 going from 20 to 25 appends
            // "{2}L1{3}20{4}25;".
            StringBuilder oldData = new StringBuilder("{1},");
            foreach (ReceiptDetailLpnQtyEditDTO r in detailLpns)
            {
                oldData.Append("{2}" + r.LINE_ID + "{3}" + r.PALLETIZED_QTY.ToString() + "{4}" + r.ACTUAL_PALLETIZED_QTY.ToString() + ";");
            }

            // The log is written only after the commit succeeds, so a failed save records nothing
            // here.
            ReceiptOperationNew(receiptId, "InboundInfoService_000155", oldData.ToString(), "InboundInfoService_000197,InboundInfoService_000198,InboundInfoService_000199,InboundInfoService_000200", null, null);
        }

        /// <summary>
        /// 保存实收
        /// </summary>
        /// <param name="rdhDTO"></param>
        /// <param name="lotAttrDTO"></param>
        /// <param name="id"></param>
        /// <param name="lineid"></param>
        /// <param name="isPalletized"></param>
        /// <returns></returns>
        public string SaveDetailReceiving(ReceiptDetailHistoryEditDTO rdhDTO, LotAttributeDTO lotAttrDTO, string id, string lineid, bool isPalletized = false, ReceivingParameter ReceivingPara = null, WHConfigQueryDTO wh = null)
        {
            // result holds the user-facing message. The early returns below hand back validation
            // text directly, while any other non-empty value reaching the end triggers the failure
            // operation log.
            string result = string.Empty;
            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            CrudRepository<receipt> receiptRepository = unity.Resolve<CrudRepository<receipt>>();

            CrudRepository<receipt_detail> receiptDetailRepository = unity.Resolve<CrudRepository<receipt_detail>>();
            CrudRepository<receipt_detail_lot> receiptDetailLotRepository = unity.Resolve<CrudRepository<receipt_detail_lot>>();
            CrudRepository<receipt_detail_history> receiptDetailHistoryRepository = unity.Resolve<CrudRepository<receipt_detail_history>>();
            CrudRepository<receipt_detail_lpn> receiptDetailLpnRepository = unity.Resolve<CrudRepository<receipt_detail_lpn>>();
            CrudRepository<receipt_process> receiptProcessRepository = unity.Resolve<CrudRepository<receipt_process>>();
            CrudRepository<receipt_process_list> receiptProcessListRepository = unity.Resolve<CrudRepository<receipt_process_list>>();
            CrudRepository<lot_template_detail> lotTemplateDetailRepository = unity.Resolve<CrudRepository<lot_template_detail>>();
            CrudRepository<sku_loc> skuLocRepository = unity.Resolve<CrudRepository<sku_loc>>();
            CrudRepository<sku> skuRepository = unity.Resolve<CrudRepository<sku>>();
            InboundCommonMethod inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            InboundFunction inboundFunction = unity.Resolve<InboundFunction>();
            string lineId = lineid;
            receipt receiptmodel = receiptRepository.GetByID(id);
            receipt_detail_lpn receiptDetailLpnmodel = null;
            // In palletized mode, lineid names an LPN row and the detail line is taken from its
            // RECEIPT_LINE_ID. If that LPN is not found, lineid itself is used as the detail line
            // number. For example, LPN L3 with RECEIPT_LINE_ID 2 selects detail (id, 2).
            if (isPalletized)
            {
                receiptDetailLpnmodel = receiptDetailLpnRepository.GetByID(id, lineid);
                if (receiptDetailLpnmodel != null)
                {
                    lineId = receiptDetailLpnmodel.RECEIPT_LINE_ID.ToString();
                }
            }
            // Convert.ToDecimal throws if lineId is not numeric.
            receipt_detail receiptDetailmodel = receiptDetailRepository.GetByID(id, Convert.ToDecimal(lineId));
            receipt_process processModel = receiptProcessRepository.GetByID(id);

            sku sku = CommonMethod.GetSku(unity, receiptDetailmodel.OWNER_ID, receiptDetailmodel.SKU_ID);
            sku_loc skuLoc = CacheMethod.GetSkuLoc(receiptDetailmodel.OWNER_ID, receiptDetailmodel.SKU_ID, unity);
            // The past-date check runs only when the parameter flag is set and owner setting
            // SYS-10018 is "Y". Both dates are cut to their yyyy-MM-dd part, so only the calendar
            // day counts: a receipt date of yesterday at 23:59 is rejected, while any time today
            // is accepted.
            if (ReceivingPara != null && ReceivingPara.IsReceiptDateOverCurrentDate)
            {
                owner_work_setting owner_Work_Setting = CacheMethod.GetSetting("SYS-10018", rdhDTO.OWNER_ID, unity);
                if (owner_Work_Setting != null && owner_Work_Setting.VALUE == "Y")
                {
                    if (rdhDTO.RECEIPT_DATE.HasValue && rdhDTO.RECEIPT_DATE != DateTime.MinValue)
                    {
                        DateTime da = CommonMethod.GetDateTimeValue(rdhDTO.RECEIPT_DATE);
                        DateTime d1 = System.Convert.ToDateTime(da.ToString("yyyy-MM-dd"));
                        DateTime d2 = System.Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                        if (d1 < d2)
                        {
                            result = C.R("InboundInfoService_000201");
                            return result;
                        }
                    }

                }
            }
            // Zero or negative quantities are rejected. The quantity is in packs and is converted
            // to base units further down.
            if (rdhDTO.RECEIVED_QTY <= decimal.Zero)
            {
                result = C.R("InboundInfoService_000202");
                return result;
            }
            if (receiptDetailmodel != null)
            {
                string msg = string.Empty;
                // Lines that are already complete or cancelled are refused with a ";"-terminated
                // message, and this return skips the failure log.
                switch (receiptDetailmodel.RECEIPT_STATUS_SC)
                {
                    case ReceiptStatus.Complete:
                        msg += C.R("InboundInfoService_000203") + ";";
                        break;
                    case ReceiptStatus.Cancel:
                        msg += C.R("InboundInfoService_000204") + ";";
                        break;
                }
                if (!string.IsNullOrEmpty(msg))
                {
                    result += msg;
                    return result;
                }
                //收货操作处理
                List<receipt_process_list> receipt_process_list = receiptProcessListRepository.GetByQuery(n => n.RECEIPT_ID == receiptmodel.RECEIPT_ID);
                //整板没有维护不验证
                if (!isPalletized)
                {
                    // When the receipt's process includes a Palletized step and this is not a
                    // palletized save, the whole expected quantity must be received at once. For
                    // example, an expected quantity of 120 with a pack size of 12 accepts 10 packs
                    // and rejects 9.
                    if (receipt_process_list.Where(d => d.EXECUTE_RPSTEP_SC.Equals(ReceiptStep.Palletized)).FirstOrDefault() != null)
                    {
                        if (receiptDetailmodel.EXPECTED_QTY != (rdhDTO.RECEIVED_QTY * CommonMethod.GetDecValue(receiptDetailmodel.PACK_QTY)))
                        {
                            result = C.R("InboundInfoService_000205");
                            return result;
                        }
                    }
                }
                // PreQc must be complete before Palletized is checked, and both must be complete
                // before receiving. These messages do not return early; they skip receiving and
                // fall through to the failure log.
                receipt_process_list ReceiptProcess = receipt_process_list.Where(d => d.EXECUTE_RPSTEP_SC.Equals(ReceiptStep.PreQc)).FirstOrDefault();
                if (ReceiptProcess != null && ReceiptProcess.PROCESS_STATUS != ProcessStatus.Complete)
                {
                    result += C.R("InboundInfoService_000206");
                }
                else
                {
                    ReceiptProcess = receipt_process_list.Where(d => d.EXECUTE_RPSTEP_SC.Equals(ReceiptStep.Palletized)).FirstOrDefault();
                    if (ReceiptProcess != null && ReceiptProcess.PROCESS_STATUS != ProcessStatus.Complete)
                    {
                        result += C.R("InboundInfoService_000207");
                    }
                    else
                    {
                        receipt_detail_lot receiptDetailLot = new receipt_detail_lot();
                        receipt_detail_history receiptDetailHistorymodel = new receipt_detail_history();
                        //拿到前端填写的批属性  写入到receiptDetailHistory进行接下来的正常操作
                        rdhDTO = CommonMethod.MapData(lotAttrDTO, rdhDTO);

                        WmsAutoMapper.Mapper.Map(rdhDTO, receiptDetailHistorymodel);
                        receiptDetailLot.IS_CHECK_MUSTLOT = "N";
                        // A blank location is replaced with the receiving location chosen from the
                        // SKU and its SKU-location record.
                        receiptDetailHistorymodel.LOC = string.IsNullOrEmpty(receiptDetailHistorymodel.LOC) ? inboundFunction.GetReceivingLoc(unity, null, sku, skuLoc) : receiptDetailHistorymodel.LOC;
                        receiptDetailHistorymodel.GUID = Guid.NewGuid().ToString("N");
                        // Converts packs to base units; for example, 10 packs with PACK_QTY 12
                        // become 120.
                        receiptDetailHistorymodel.RECEIVED_QTY = receiptDetailHistorymodel.RECEIVED_QTY * CommonMethod.GetDecValue(receiptDetailmodel.PACK_QTY);
                        //SKU属性、统一上架等规则验证
                        List<SyncResult> syncResults = inboundFunction.ReceivingRuleCheck(unity, receiptDetailHistorymodel, ReceivingPara);
                        // The first failing rule is thrown as a BusinessException. This is outside
                        // the transaction's try block, so it propagates to the caller without the
                        // failure log.
                        if (syncResults.FirstOrDefault(f => f.IS_OK == "N") != null)
                        {
                            throw new BusinessException(syncResults.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG);
                        }
                        if (string.IsNullOrEmpty(result))
                        {
                            
                            // One transaction spans receiving, the LPN update, the status and log
                            // writes, and QC or putaway creation. unitOfWork.Commit runs before
                            // transaction.Commit so that all saved rows share it.
                            var transaction = unitOfWork.DataContext.Database.BeginTransaction();
                            try
                            {
                                inboundFunction.ExecuteReceiving(unity, unitOfWork, receiptmodel, receiptDetailmodel, null, receiptDetailHistorymodel, sku, null, null, null, null, ReceivingPara);

                          
                                // The LPN is marked as received, using the history record's
                                // UPDATED_BY and RECEIPT_DATE.
                                if (receiptDetailLpnmodel != null)
                                {
                                    receiptDetailLpnmodel.RECEIVED_BY = receiptDetailHistorymodel.UPDATED_BY;
                                    receiptDetailLpnmodel.RECEIVED_DATE = receiptDetailHistorymodel.RECEIPT_DATE;
                                    receiptDetailLpnmodel.IS_RECEIVED = "Y";

                                    receiptDetailLpnRepository.Update(receiptDetailLpnmodel);
                                }
                                //修改收货单状态
                                receiptmodel.RECEIPT_STATUS_SC = inboundCommonMethod.GetReceiptStatus(receiptmodel.RECEIPT_ID, unity);
                                inboundCommonMethod.ReceiptOperationNew(receiptmodel.RECEIPT_ID, "", "BaseInfoService_000062", "",
                                     string.IsNullOrEmpty(ReceivingPara?.opertionName) ? "InboundInfoService_000208" : ReceivingPara.opertionName, unity, unitOfWork);

                                List<receipt_detail_history> rdhList = new List<receipt_detail_history>();
                                rdhList.Add(receiptDetailHistorymodel);
                                // QC and putaway are mutually exclusive. A QC receipt creates QC
                                // tasks only if SYS-10004 is "Y", and putaway is considered only
                                // for non-QC receipts with IS_RECEIPT_PUTAWAY set and SYS-10005
                                // "Y".
                                if (processModel.IS_RECEIPT_QC == "Y")
                                {
                                    owner_work_setting work_setting = CacheMethod.GetSetting("SYS-10004", receiptmodel.OWNER_ID, unity);
                                    if (work_setting != null && work_setting.VALUE == "Y")
                                    {
                                        inboundFunction.CreateReceivingQc(rdhList, unity);
                                    }
                                }
                                else
                                {
                                    if (processModel.IS_RECEIPT_PUTAWAY == "Y")
                                    {
                                        owner_work_setting work_setting = CacheMethod.GetSetting("SYS-10005", receiptmodel.OWNER_ID, unity);
                                        if (work_setting != null && work_setting.VALUE == "Y")
                                        {
                                            inboundFunction.CreatePutaway(rdhList, unity, unitOfWork);
                                        }
                                    }
                                }
                                unitOfWork.Commit();
                                // After the commit, the receipt status is recomputed. Any text
                                // returned by that step is appended to result and so also triggers
                                // the failure log at the end.
                                transaction.Commit();
                                //提交后计算状态
                                result += inboundCommonMethod.UpdateReceiptStatusAsync(id, ReceiptStep.Receiving, wh);
                            }
                            catch (Exception ex)
                            {
                                // Rolls back the transaction and detaches every tracked entry, so
                                // that the failed changes are not saved again by the Commit in the
                                // failure-log block below.
                                transaction.Rollback();
                                foreach (var entry in unitOfWork.DataContext.ChangeTracker.Entries().ToList())
                                {
                                    entry.State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                                }
                                // The exception message replaces result and becomes the returned
                                // error.
                                result = ex.Message;
                            }
                            finally
                            {
                                transaction.Dispose();
                                // The event log is sent on a separate scoped task whether the save
                                // succeeded or failed.
                                ScopedTask.Run(taskUnity => taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity, null));
                            }
                        }
                    }
                }
            }
            // This runs only for paths that passed the early returns: a pending step, an
            // exception, or text returned by the status update.
            if (!string.IsNullOrEmpty(result))
            {
                inboundCommonMethod.ReceiptOperationNew(id, "", "BaseInfoService_000062", "", "InboundInfoService_000209", unity, unitOfWork);
                unitOfWork.Commit();
            }
            return result;
        }

        public void SetPutawayDetailSuggestLocProcess(IPutawayDetailSuggestLocProcess putawayDetailSuggestLocProcess)
        {
            // Stores the putaway suggested-location processor in the class field.
            this.putawayDetailSuggestLocProcess = putawayDetailSuggestLocProcess;
        }
    }
}
