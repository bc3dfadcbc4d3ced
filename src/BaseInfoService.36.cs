/*
 * Saves a batch of palletized LPN lines for one or more receipts inside one database transaction.
 * All related rows for the batch's distinct receipt ids and locations are loaded once and then
 * matched in memory. Each incoming line is validated, its derived fields are filled, and it is
 * handed to SavePalletizedNoCommit; then its receipt line's palletized quantity and status are
 * written. After the loop, each receipt's status and palletizing step are recomputed from line
 * totals, the unit of work and transaction are committed, and equipment summation is queued per
 * receipt. A validation failure returns an "N" result, and an exception rolls back and returns its
 * message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.CommDTO;
using SCM.Contract.Log;
using SCM.Contract.ServiceModel;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.Data;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Attributes;
using SCM.WMS7.DTO.Attributes.EasyQuery;
using SCM.WMS7.DTO.DTOEquals;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.Constent;
using SCM.WMS7.Service.Cache;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns EXEC_RESULT "Y" only when every line passes validation and both commits succeed;
        /// otherwise it returns "N" with a localized message or the exception text.
        /// </summary>
        public WebApiResult BatchSaveLpnRubbeAndPlastic(List<ReceiptDetailLpnEditDTO> lpnlist)
        {
            WebApiResult webApiResult;
            WHConfigQueryDTO wH = unity.Resolve<WHConfigQueryDTO>();
            CrudRepositoryBase crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            InboundInfoService inboundInfoService = unity.Resolve<InboundInfoService>();
            InboundCommonMethod inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            scmwmsContext dataContext = unitOfWork.DataContext;
            ITorbezaService service = unity.Resolve<ITorbezaService>();
            var userinfo = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            // With automatic change detection off, edits to loaded entities are persisted only
            // through the explicit Update and SQL calls below.
            dataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            using IDbContextTransaction ts = dataContext.Database.BeginTransaction();
            try
            {
                // An empty batch is rejected before any data is loaded.
                if (lpnlist.Count == 0)
                {
                    webApiResult = new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("CustomizationWebApiService_000033") };
                    return webApiResult;
                }

                // The distinct receipt ids and locations act as IN filters, so each table is
                // queried once for the whole batch rather than once per line.
                List<string> receiptids = lpnlist.Select(s => s.RECEIPT_ID).Distinct().ToList();
                List<string> locids = lpnlist.Select(s => s.LOC).Distinct().ToList();

                List<receipt_process_list> processList = crudRepositoryBase.GetByQuery<receipt_process_list>((q) => receiptids.Contains(q.RECEIPT_ID));
                // This search runs over the process steps of every receipt in the batch, so a
                // Palletized step on any one of them enables the check below.
                receipt_process_list? nowprocessModel = processList.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC == ReceiptStatus.Palletized);
                if (nowprocessModel != null)
                {
                    // This finds any finished step that comes after a Palletized step of the same
                    // receipt (a higher SEQ_NO). For example, with Palletized at SEQ_NO 3 and a
                    // later step at SEQ_NO 4 that has an end date, the batch is refused and that
                    // step's description is named.
                    var exestep = processList.FirstOrDefault(f => f.EXECUTE_E_DATE != null && processList.Any(p => p.RECEIPT_ID == f.RECEIPT_ID && p.EXECUTE_RPSTEP_SC == ReceiptStatus.Palletized && f.SEQ_NO > p.SEQ_NO));
                    if (exestep != null && exestep.EXECUTE_E_DATE != null)
                    {
                        webApiResult= new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = string.Format(Quantum.FrameWorkCore.WebUI.C.R("CustomizationWebApiService_000019"), exestep.EXECUTE_RPSTEP_DESCR) };
                        return webApiResult;
                    }
                }

                List<location> locations = crudRepositoryBase.GetByQuery<location>((q) => locids.Contains(q.LOC));
                List<receipt_equipment_detail> equipmentList = crudRepositoryBase.GetByQuery<receipt_equipment_detail>((q) => receiptids.Contains(q.RECEIPT_ID));
                // Detail rows are loaded without tracking because their updates go through
                // PalletizedUpdateReceiptDetail rather than the context.
                List<receipt_detail> detaillist = dataContext.receipt_detail.AsNoTracking().Where(q => receiptids.Contains(q.RECEIPT_ID)).ToList();
                List<receipt_detail_lot> detaillotlist = crudRepositoryBase.GetByQuery<receipt_detail_lot>((q) => receiptids.Contains(q.RECEIPT_ID));
                List<receipt> receiptlist = crudRepositoryBase.GetByQuery<receipt>((q) => receiptids.Contains(q.RECEIPT_ID));
                List<receipt_process> recprocesslist = crudRepositoryBase.GetByQuery<receipt_process>((q) => receiptids.Contains(q.RECEIPT_ID));
                List<receipt_detail_lpn> detaillpnlist = crudRepositoryBase.GetByQuery<receipt_detail_lpn>((q) => receiptids.Contains(q.RECEIPT_ID));
                //load sku,owner,sku_rule                      
                List<string> skuids = detaillist.Select(s => s.SKU_ID).Distinct().ToList();
                List<string> ownerids = detaillist.Select(s => s.OWNER_ID).Distinct().ToList();
                List<string> skuownerids = detaillist.Select(s => s.SKU_OWNER_ID).Distinct().ToList();

                List<owner> ownerList = crudRepositoryBase.GetByQuery<owner>((q) => ownerids.Contains(q.OWNER_ID));
                // Owner and SKU ids are filtered independently, so extra combinations can load.
                // The exact owner/SKU pair is matched per line when SavePalletizedNoCommit is
                // called.
                List<sku_rule> skurulelist = crudRepositoryBase.GetByQuery<sku_rule>((q) => skuownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID));
                List<lpn> modifylpnlist = new List<lpn>();
                string personnelid = string.Empty;
                List<PersonnelManageQueryDTO> personnelManageEntities = service.GetPersonnelManageDatas(userinfo.UserID, "Y");
                if (personnelManageEntities != null && personnelManageEntities.Any())
                {
                    // The distinct personnel ids of the logged-in user are joined with commas,
                    // e.g. "P01,P02".
                    personnelid = string.Join(",", personnelManageEntities.Select(s => s.PERSONNEL_ID).Distinct().ToArray());
                    // The joined string is cut to its first 100 characters, which can split an id
                    // at the end.
                    if (personnelid.Length > 100)
                    {
                        personnelid =  personnelid.Substring(0, 100);
                    }
                }                    
                #region 更新相关列表
                foreach (ReceiptDetailLpnEditDTO lpnmodel in lpnlist)
                {
                    // Every line must reference a receipt line; a null or zero line id stops the
                    // whole batch.
                    if (lpnmodel.RECEIPT_LINE_ID == null || lpnmodel.RECEIPT_LINE_ID == 0)
                    {
                        webApiResult = new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("CustomizationWebApiService_000024") };
                        return webApiResult;
                    }
                    receipt? receiptModel = receiptlist.FirstOrDefault(f => f.RECEIPT_ID == lpnmodel.RECEIPT_ID);
                    if (receiptModel == null)
                    {
                        webApiResult = new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("VAS_000265") };
                        return webApiResult;
                    }
                    // LOC is optional, but when it is given it must match a location loaded above.
                    if (!CommonMethod.CheckIsNull(lpnmodel.LOC) && locations.FirstOrDefault(f => f.LOC == lpnmodel.LOC) == null)
                    {
                        webApiResult = new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = string.Format(Quantum.FrameWorkCore.WebUI.C.R("CustomizationWebApiService_000015"), lpnmodel.LOC) };
                        return webApiResult;
                    }

                    receipt_process? receiptprocess = recprocesslist.FirstOrDefault(f => f.RECEIPT_ID == lpnmodel.RECEIPT_ID);
                    // Both process checks apply only when the receipt has a receipt_process row;
                    // without one they are skipped.
                    if (receiptprocess != null)
                    {
                        if (!receiptprocess.IS_RECEIPT_PALLETIZED.Equals("Y"))
                        {
                            webApiResult = new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("CustomizationWebApiService_000025") };
                            return webApiResult;
                        }
                        if (receiptModel.RECEIPT_STATUS_SC.Equals(SCM.WMS7.DTO.Enum.ReceiptStatus.New) && receiptprocess.IS_RECEIPT_ARRIVAL.Equals("Y"))
                        {
                            webApiResult = new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("CustomizationWebApiService_000026") };
                            return webApiResult;
                        }
                    }

                    receipt_detail? receiptDetailmodel = detaillist.FirstOrDefault(q => q.RECEIPT_ID == lpnmodel.RECEIPT_ID && q.LINE_ID == lpnmodel.RECEIPT_LINE_ID);
                    if (receiptDetailmodel == null)
                    {
                        webApiResult = new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("CustomizationWebApiService_000027") };
                        return webApiResult;
                    }
                    // OWNER_ID, SKU_OWNER_ID and SKU_ID on the incoming line are optional, but
                    // each one that is supplied must equal the value on the receipt line.
                    if (!string.IsNullOrEmpty(lpnmodel.OWNER_ID) && receiptDetailmodel!.OWNER_ID != lpnmodel.OWNER_ID)
                    {
                        webApiResult = new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("CustomizationWebApiService_000028") };
                        return webApiResult;
                    }
                    if (!string.IsNullOrEmpty(lpnmodel.SKU_OWNER_ID) && receiptDetailmodel!.SKU_OWNER_ID != lpnmodel.SKU_OWNER_ID)
                    {
                        webApiResult = new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("CustomizationWebApiService_000029") };
                        return webApiResult;
                    }
                    if (!string.IsNullOrEmpty(lpnmodel.SKU_ID) && receiptDetailmodel!.SKU_ID != lpnmodel.SKU_ID)
                    {
                        webApiResult = new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("CustomizationWebApiService_000030") };
                        return webApiResult;
                    }
                    // When personnel ids were found, they are stamped on every line of the batch.
                    if (!string.IsNullOrEmpty(personnelid))
                    {
                        lpnmodel.RDL_UDF3 = personnelid;
                    }
                    #region 新增save子方法 
                    receipt_detail_lpn detailLpn = null;

                    detailLpn = new receipt_detail_lpn();
                    // The pack id, pack quantity and UOM of a freshly constructed record overwrite
                    // the caller's values, so the mapped row carries those defaults.
                    lpnmodel.PACK_ID = detailLpn.PACK_ID;
                    lpnmodel.PACK_QTY = detailLpn.PACK_QTY;
                    lpnmodel.UOM_ID = detailLpn.UOM_ID;
                    detailLpn = CommonMethod.MapData(lpnmodel, detailLpn);

                    // The DTO is logged at this point, after the pack defaults but before the
                    // weight, date and UDF adjustments below.
                    CommonMethod.InsertTxt(Quantum.FrameWorkCore.WebUI.C.R("CustomizationWebApiService_000031:") + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(lpnmodel, false));


                    decimal frompalletized = 0;
                    decimal totalpalletized = 0;
                    // Both attributes must be present and parse as decimals, and LOT_ATTR02 must
                    // be above zero. For example, LOT_ATTR02 "120" and LOT_ATTR03 "150" give
                    // WEIGHT_DIFFERENCE 30 and PALLETIZED_QTY 120. A zero or unparsable LOT_ATTR02
                    // leaves both fields unchanged.
                    if (!string.IsNullOrEmpty(lpnmodel.LOT_ATTR02) && !string.IsNullOrEmpty(lpnmodel.LOT_ATTR03))
                        if (Decimal.TryParse(lpnmodel.LOT_ATTR02, out frompalletized) && frompalletized > 0 && Decimal.TryParse(lpnmodel.LOT_ATTR03, out totalpalletized))
                        {
                            lpnmodel.WEIGHT_DIFFERENCE = totalpalletized - frompalletized;
                            lpnmodel.PALLETIZED_QTY = frompalletized;
                        }
                    //既然没有赋值到达日期，我根据map表里的udf6栏位来获取装车单-指定车辆到达日期udf4
                    if (string.IsNullOrEmpty(lpnmodel.RDL_UDF4) && !string.IsNullOrEmpty(lpnmodel.RDL_UDF6))
                    {
                        Decimal equipmentlineid = 0;
                        // The part of RDL_UDF6 before the first '-' is read as an equipment line
                        // id. For example, "12-3" gives 12, and a value with no '-' is parsed
                        // whole. When parsing fails the id stays 0 and the lookup is skipped.
                        Decimal.TryParse(lpnmodel.RDL_UDF6.Split('-').FirstOrDefault(), out equipmentlineid);
                        if (equipmentlineid > 0)
                        {
                            receipt_equipment_detail dtlequipmentmodel = equipmentList.FirstOrDefault(f => f.RECEIPT_ID == lpnmodel.RECEIPT_ID && f.LINE_ID == equipmentlineid);
                            if (dtlequipmentmodel != null)
                            {
                                // A null or DateTime.MinValue arrival date is treated as unset, so
                                // RDL_UDF4 keeps its empty value.
                                if (dtlequipmentmodel.ACTUAL_ARRIVAL_DATE != null && dtlequipmentmodel.ACTUAL_ARRIVAL_DATE != DateTime.MinValue)//实际到达时间不为空
                                {
                                    lpnmodel.RDL_UDF4 = dtlequipmentmodel.ACTUAL_ARRIVAL_DATE.Value.ToString("yyyy-MM-dd");
                                }
                            }
                        }
                    }

                    // RDL_UDF9 and RDL_UDF10 are copied only when both LPN UDF1 and UDF2 are
                    // non-empty.
                    if (lpnmodel.LPN_DTO != null && !string.IsNullOrEmpty(lpnmodel.LPN_DTO.LPN_UDF1) && !string.IsNullOrEmpty(lpnmodel.LPN_DTO.LPN_UDF2))
                    {
                        lpnmodel.RDL_UDF9 = lpnmodel.LPN_DTO.LPN_UDF1;
                        lpnmodel.RDL_UDF10 = lpnmodel.LPN_DTO.LPN_UDF2;
                    }
                    // The DTO is mapped a second time so that the weight, date and UDF values set
                    // since the first mapping reach the record being saved.
                    detailLpn = CommonMethod.MapData(lpnmodel, detailLpn);
                    if (detailLpn == null)
                    {
                        detailLpn = new receipt_detail_lpn();
                        detailLpn = CommonMethod.MapData(lpnmodel, detailLpn);
                    }
                    receipt_detail_lot detaillotmodel = detaillotlist.FirstOrDefault(q => q.RECEIPT_ID == lpnmodel.RECEIPT_ID && q.LINE_ID == lpnmodel.RECEIPT_LINE_ID);
                    // The owner and sku_rule arguments can be null when no loaded row matches. The
                    // same detaillpnlist instance is passed in here and summed just below.
                    inboundInfoService.SavePalletizedNoCommit(false, receiptModel, receiptDetailmodel!, detaillotmodel, receiptprocess, ownerList.FirstOrDefault(f => f.OWNER_ID == receiptDetailmodel.OWNER_ID), skurulelist.FirstOrDefault(f => f.OWNER_ID == receiptDetailmodel.SKU_OWNER_ID && f.SKU_ID == receiptDetailmodel.SKU_ID), detailLpn, detaillpnlist, unity, unitOfWork, wH);

                    #endregion

                    if (receiptDetailmodel != null)
                    {
                        // The line's palletized quantity is recomputed as the sum over every LPN
                        // in detaillpnlist for this receipt line. For example, LPNs of 50 and 30
                        // give 80 and status PartPalletized, while a total of 0 sets the line back
                        // to New.
                        List<receipt_detail_lpn> palletizedLpns = detaillpnlist.Where(q => q.RECEIPT_ID == detailLpn.RECEIPT_ID && q.RECEIPT_LINE_ID == detailLpn.RECEIPT_LINE_ID).ToList();
                        receiptDetailmodel.PALLETIZED_QTY = palletizedLpns.Sum(s => s.PALLETIZED_QTY);
                        if (receiptDetailmodel.PALLETIZED_QTY == 0)
                        {
                            receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.New;
                        }
                        else
                        {
                            receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                        }
                        // The SQL implementation is resolved by the warehouse database type in
                        // upper case.
                        IOutboundSql sql = unity.Resolve<IOutboundSql>(wH.WH_DATABASE_TYPE.ToUpper());
                        // Exactly one receipt_detail row must be updated. Any other count throws,
                        // and the catch block then rolls back the whole batch.
                        if (sql.PalletizedUpdateReceiptDetail(receiptDetailmodel, detailLpn.PALLETIZED_QTY!.Value) != 1)
                        {
                            throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("CustomizationWebApiService_000020"));
                        }
                    }
                }
                #endregion

                if (modifylpnlist.Count > 0)
                {
                    dataContext.lpns.AddRange(modifylpnlist);
                }

                // Every receipt loaded for the batch is recomputed, including receipts whose lines
                // were only partly touched.
                foreach (receipt receiptModel in receiptlist)
                {
                    // detaillist holds the same objects whose PALLETIZED_QTY was set above, so
                    // this total reflects this batch's changes. Lines not in the batch keep their
                    // loaded values, null quantities are skipped, and an empty set sums to 0.
                    decimal? tempqty = detaillist.ToList().Where(w => w.RECEIPT_ID == receiptModel.RECEIPT_ID).Sum(s => s.PALLETIZED_QTY);

                    receipt_process_list? receiptprolist = processList.FirstOrDefault(q => q.RECEIPT_ID == receiptModel.RECEIPT_ID && q.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized);
                    if (receiptprolist != null)
                    {
                        // A positive total marks the palletizing step as Processing and keeps any
                        // existing begin date. Otherwise the step is reset to New with both dates
                        // cleared.
                        if (tempqty > 0)
                        {
                            receiptprolist.PROCESS_STATUS = ProcessStatus.Processing;
                            receiptprolist.EXECUTE_B_DATE = receiptprolist.EXECUTE_B_DATE == null ? DateTime.Now : receiptprolist.EXECUTE_B_DATE;
                            receiptprolist.EXECUTE_E_DATE = null;
                        }
                        else
                        {
                            receiptprolist.PROCESS_STATUS = ProcessStatus.New;
                            receiptprolist.EXECUTE_B_DATE = null;
                            receiptprolist.EXECUTE_E_DATE = null;
                        }
                        AutoFillModelData(receiptprolist);
                        crudRepositoryBase.Update(receiptprolist);
                    }

                    receipt_process? receiptprocess = recprocesslist.FirstOrDefault(f => f.RECEIPT_ID == receiptModel.RECEIPT_ID);
                    if (receiptprocess != null)
                    {
                        //订单进程的相关步骤 
                        receiptprocess.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptModel.RECEIPT_ID, receiptprocess.RECEIPT_OPERATION_FLOW, processList, "IN", false);
                        crudRepositoryBase.Update(receiptprocess);
                    }

                    // The receipt's status mirrors the line rule: a total of 0 gives New, and any
                    // other total gives PartPalletized.
                    if (tempqty == 0)
                    {
                        receiptModel.RECEIPT_STATUS_SC = ReceiptStatus.New;
                    }
                    else
                    {
                        receiptModel.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                    }
                    crudRepositoryBase.Update(receiptModel);
                    inboundCommonMethod.ReceiptOperationNew(receiptModel.RECEIPT_ID, string.Empty, "CustomizationWebApiService_000021", string.Empty, "CustomizationWebApiService_000034", unity, unitOfWork, null);
                }

                // The unit of work is committed first, while the transaction is still open, so its
                // writes become part of this transaction before it commits.
                unitOfWork.Commit(true);
                ts.Commit();

                // Equipment summation is queued only after both commits, so it is not part of the
                // work the catch block rolls back.
                foreach (string receiptid in receiptids)
                {
                    // The keys come from the whole batch rather than from the current receipt, so
                    // every receipt is summed against the same set of RDL_UDF6 values.
                    List<string> equipmentSumkeys = lpnlist.Where(w => !string.IsNullOrEmpty(w.RDL_UDF6)).Select(s => s.RDL_UDF6).Distinct().ToList();
                    if (equipmentSumkeys.Count> 0)
                    {
                        // The task resolves its own InboundInfoService from the scope it receives.
                        // Each iteration captures its own receiptid, because a foreach variable is
                        // fresh on every pass.
                        ScopedTask.Run((taskUnity) =>
                        {
                            taskUnity.Resolve<InboundInfoService>().SumReceiptLPNToEquipment(receiptid, equipmentSumkeys, wH);
                        });                            
                    }
                }
            }
            catch (Exception ee)
            {
                // Any exception in validation, saving or committing undoes the transaction and is
                // returned as an "N" result rather than rethrown.
                ts.Rollback();
                webApiResult = new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = ee.Message };
                return webApiResult;
            }
            return new WebApiResult() { EXEC_RESULT = "Y" };
        }
    }
}
