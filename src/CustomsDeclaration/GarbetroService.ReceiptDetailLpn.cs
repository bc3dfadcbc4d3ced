/*
 * Records one palletized quantity against a receipt line: it builds a receipt_detail_lpn row, then
 * either adds the quantity to a matching existing row or inserts a new one. Along the way it
 * advances the receipt header, the detail line and the receipt process list between statuses 25/20
 * and 30. The palletizing rule and the line's lot row are read through a shared cache for 30
 * minutes, so repeated calls for the same owner, SKU or receipt line skip the database lookups.
 * Every write runs inside one transaction on the scoped unit of work. Any failure rolls that
 * transaction back and is rethrown as a BusinessException.
 */
#region Using Directives
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore;
using Autofac;
using Autofac.Core;
using AutoMapper;
using SCM.WMS7.Model;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ModelExpPop;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common.InventoryCheckBug;
using SCM.WMS7.DTO.Vmi;
using SCM.WMS7.Service.Common.Label;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Local;
using SCM.Contract.WebApi;
using Dapper;
using SCM.WMS7.DTO.LBH;

using SCM.WMS7.Service.Common.WorkContextMsgQueue;
using SCM.WMS7.Service.Common.GWMS;

#endregion

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService    {
        #region Function Members
        /// <summary>
        /// 创建/更新明细LPN
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="receiptDetailLpn"></param>
        /// <param name="oldPalletizedQty">原来的码盘数量</param>
        /// <param name="isFirst">第一个</param>
        /// <param name="isLast">最后一个</param>
        /// <param name="flowStatusStr">流程状态</param>
        /// <returns></returns>
        public void CreateOrUpdateReceiptDetailLpn(string receiptid, ReceiptDetailLpnEditDTO receiptDetailLpn, decimal oldPalletizedQty, bool isFirst, bool isLast, string flowStatusStr, WHConfigQueryDTO wh,string produceDate,string expireDate)
        {
            // Both cache entries written below (rule and lot) share this expiry, fixed once at the
            // start of the call, so they live 30 minutes from entry rather than from the write.
            var receiptDetailLpn1 = receiptDetailLpn;
            DateTime cacheEnd = DateTime.Now.AddMinutes(30);
            var cache = CacheManager.GetCache();
            // The key uses OWNER_ID, while the SKU rule lookup below uses SKU_OWNER_ID. Whichever
            // rule is found, SKU-level or owner-level, is stored under this single key, so later
            // calls cannot tell which level it came from.
            string cacheKey = $"TallyPalletizedRule_{receiptDetailLpn1.OWNER_ID}_{receiptDetailLpn1.SKU_ID}";

            // The work context, unit of work and repository are all resolved from this child
            // scope. The transaction is opened on the unit of work's data context, and everything
            // up to the commit runs inside it.
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                IWmsWorkContext workContext = scope.WorkContext as IWmsWorkContext;
                var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
                var repository = workContext.Resolve<CrudRepositoryBase>();
                using (var trans = unitOfWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // Rule resolution order is: cache, then the SKU rule's PALLETIZED_RULE_ID,
                        // then the owner's PALLETIZED_RULE_ID. When neither level yields a rule,
                        // nothing is cached, so the lookups repeat on the next call and
                        // palletized_rule stays null here.
                        var palletized_rule = cache.Get<palletized_rule>(cacheKey);
                        if (palletized_rule == null)
                        {
                            var skuRule = Common.CacheMethod.GetSkuRule(receiptDetailLpn1.SKU_OWNER_ID, receiptDetailLpn1.SKU_ID, workContext);
                            if (skuRule != null && !string.IsNullOrEmpty(skuRule.PALLETIZED_RULE_ID))
                            {
                                palletized_rule = repository.GetByID<palletized_rule>(skuRule.PALLETIZED_RULE_ID);
                                if (palletized_rule != null)
                                {
                                    cache.Set(cacheKey, palletized_rule, cacheEnd);
                                }
                            }
                            // This fallback also runs when the SKU rule names a rule ID that no
                            // longer resolves to a row.
                            if (palletized_rule == null)
                            {
                                var owner = repository.GetByID<owner>(receiptDetailLpn1.OWNER_ID);
                                if (owner != null && !string.IsNullOrEmpty(owner.PALLETIZED_RULE_ID))
                                {
                                    palletized_rule = repository.GetByID<palletized_rule>(owner.PALLETIZED_RULE_ID);

                                    if (palletized_rule != null)
                                    {
                                        cache.Set(cacheKey, palletized_rule, cacheEnd);
                                    }
                                }
                            }
                        }

                        // LINE_ID arrives as a string. A non-numeric value makes decimal.Parse
                        // throw a FormatException, which the catch block rethrows as a
                        // BusinessException.
                        var lineId = decimal.Parse(receiptDetailLpn1.LINE_ID);

                        // The row starts from the DTO's mapped values. It is then forced to
                        // unreceived, MATCH_STATUS 10 and no attachment, and the tally and
                        // user-defined fields are copied across explicitly.
                        var Detaillpnmodel = new receipt_detail_lpn();
                        Detaillpnmodel = receiptDetailLpn1.MapData(Detaillpnmodel);
                        Detaillpnmodel.WH_ID = wh.WH_GID;
                        Detaillpnmodel.IS_RECEIVED = "N";
                        Detaillpnmodel.MATCH_STATUS = 10;
                        Detaillpnmodel.IS_ATTACHMENT = "N";
                        Detaillpnmodel.IS_UPDATE_PALLET_QTY = "N";
                        Detaillpnmodel.TALLY_GROUP_ID = receiptDetailLpn1.TALLY_GROUP_ID;
                        Detaillpnmodel.TALLY_RULES_ID = receiptDetailLpn1.TALLY_RULES_ID;
                        Detaillpnmodel.LOT_ATTR01 = receiptDetailLpn1.LOT_ATTR01;
                        Detaillpnmodel.RDL_UDF1 = receiptDetailLpn1.RDL_UDF1;
                        Detaillpnmodel.RDL_UDF3 = receiptDetailLpn1.RDL_UDF3;
                        Detaillpnmodel.RDL_UDF4 = receiptDetailLpn1.RDL_UDF4;
                        #region 按照托盘码垛规则，获取批次信息
                        //1.按照托盘码垛规则，获取批次信息
                        var caseId = palletized_rule != null && !palletized_rule.PALLETIZED_FIELD_SC.Equals("N/A")
                            ? _nextNumberGenService.GenNextNumStr(palletized_rule.PALLETIZED_FIELD_SC, null) : "";
                        // A generated number is used only when the field is empty. With rule field
                        // "CASE_ID" it fills CASE_ID; with "LPN_ID" neither field takes it; with
                        // any other value except "N/A" it fills OTHER_ID. Without a rule, or with
                        // "N/A", an empty field becomes "".
                        Detaillpnmodel.CASE_ID = Common.CommonMethod.CheckIsNull(Detaillpnmodel.CASE_ID)
                             ? (palletized_rule != null && palletized_rule.PALLETIZED_FIELD_SC.Equals("CASE_ID") ? caseId : "")
                             : Detaillpnmodel.CASE_ID;
                        Detaillpnmodel.OTHER_ID = Common.CommonMethod.CheckIsNull(Detaillpnmodel.OTHER_ID)
                            ? (palletized_rule != null && !palletized_rule.PALLETIZED_FIELD_SC.Equals("CASE_ID") && !palletized_rule.PALLETIZED_FIELD_SC.Equals("LPN_ID") ? caseId : "")
                            : Detaillpnmodel.OTHER_ID;
                        #endregion
                        Detaillpnmodel.IS_RECEIVED = "N";
                        #region 新托盘且按照明细批次获取批次信息2.如果参数中，按照明细（即红光优化后，按照入库单明细行，获取的批次信息），则处理获取批次信息
                        //client version 优化相同物料明细单，只查询一次；
                        string cacheKeyLot = "ReceiptLot_" + receiptDetailLpn1.RECEIPT_ID + (@"_" + lineId.ToString("F0"));
                        // A cached lot row is reused for up to 30 minutes, so changes made to
                        // receipt_detail_lot in that window are not seen here.
                        var receipt_detail_lotModel = cache.Get<receipt_detail_lot>(cacheKeyLot);
                        if (receipt_detail_lotModel == null)
                        {
                            receipt_detail_lotModel = repository.GetByQuery<receipt_detail_lot>(x =>
                                  x.RECEIPT_ID == receiptDetailLpn1.RECEIPT_ID && x.LINE_ID == lineId
                              , true).FirstOrDefault();
                            if (receipt_detail_lotModel != null)
                            {
                                cache.Set(cacheKeyLot, receipt_detail_lotModel, cacheEnd);
                            }
                        }
                        if (receipt_detail_lotModel != null)
                        {
                            // The lot row is first mapped into a fresh LPN object, and its LINE_ID
                            // is overwritten with the one the DTO supplied. Only then is it mapped
                            // onto the working row, so the lot attributes carry over while the
                            // line identity is kept.
                            var receipt_detail_lpnModel = receipt_detail_lotModel.MapData(new receipt_detail_lpn());
                            receipt_detail_lpnModel.LINE_ID = Detaillpnmodel.LINE_ID;
                            Detaillpnmodel = receipt_detail_lpnModel.MapData(Detaillpnmodel);
                        }
                        #endregion
                        // These are set after the lot overlay on purpose, so the DTO's dates and
                        // LOT_ATTR01 win over the lot row's values. LOT_ATTR02 is always cleared.
                        Detaillpnmodel.PRODUCE_DATE = receiptDetailLpn1.PRODUCE_DATE;
                        Detaillpnmodel.EXPIRE_DATE = receiptDetailLpn1.EXPIRE_DATE;
                        Detaillpnmodel.LOT_ATTR01 = receiptDetailLpn1.LOT_ATTR01;
                        Detaillpnmodel.LOT_ATTR02 = null;
                        Detaillpnmodel.ConvertNULL();
                        Detaillpnmodel.AutoFillModelData(workContext, true);
                        // An existing row counts as a match when receipt, receipt line, SKU, LPN,
                        // LOT_ATTR01 and RDL_UDF1 all agree. No date filter applies at this point.
                        var detaillpnmodelquery = repository.GetQueryableByQuery<receipt_detail_lpn>(x =>
                                x.RECEIPT_ID == Detaillpnmodel.RECEIPT_ID
                            && x.RECEIPT_LINE_ID == Detaillpnmodel.RECEIPT_LINE_ID
                            && x.SKU_ID == Detaillpnmodel.SKU_ID
                            && x.LPN_ID == Detaillpnmodel.LPN_ID
                            && x.LOT_ATTR01 == Detaillpnmodel.LOT_ATTR01
                            && x.RDL_UDF1 == Detaillpnmodel.RDL_UDF1
                            , true);
                        // The date filter, and the optional LOT_ATTR09 filter, apply only when
                        // both date strings are non-empty. Each date is compared by its Date part.
                        // An unparsable string throws and is caught below.
                        if (!string.IsNullOrEmpty(produceDate) && !string.IsNullOrEmpty(expireDate))
                        {
                            DateTime dateProduce = DateTime.Parse(produceDate);
                            DateTime dateExpire = DateTime.Parse(expireDate);
                            detaillpnmodelquery = detaillpnmodelquery.Where(p => p.PRODUCE_DATE == dateProduce.Date && p.EXPIRE_DATE == dateExpire.Date);

                            if (!string.IsNullOrEmpty(Detaillpnmodel.LOT_ATTR09))
                            {
                                detaillpnmodelquery = detaillpnmodelquery.Where(p => p.LOT_ATTR09 == Detaillpnmodel.LOT_ATTR09);
                            }
                        }

                        var detaillpnmodel = detaillpnmodelquery.FirstOrDefault();
                        // Merge path: no new row is inserted. The incoming quantity is added to
                        // the RECEIPT_DETAIL and RECEIPT_DETAIL_LPN rows by SQL.
                        if (detaillpnmodel != null)
                        {
                            int receiptstatus_sc;
                            // Example: expected 100, old 60, new 30 gives 100 > 90, so status 25
                            // and process status 20. A new quantity of 40 gives 100 > 100, which
                            // is false, so the line counts as fully palletized.
                            if (receiptDetailLpn1.EXPECTED_QTY > oldPalletizedQty + Detaillpnmodel.PALLETIZED_QTY)
                            {
                                receiptstatus_sc = 25;
                                var headerSql = $"  UPDATE RECEIPT SET RECEIPT_STATUS_SC={receiptstatus_sc}, UPDATED_DATE='{DateTime.Now}' WHERE RECEIPT_ID = {{0}};";
                                repository.ExecuteSqlCommand(headerSql, Detaillpnmodel.RECEIPT_ID);
                                UpdateFlow(repository, Detaillpnmodel.RECEIPT_ID, flowStatusStr, ProcessStatus.Processing);
                                var detailListSql = $"  UPDATE RECEIPT_PROCESS_LIST SET PROCESS_STATUS= 20, EXECUTE_B_DATE= '{DateTime.Now}', UPDATED_DATE= '{DateTime.Now}' WHERE  RECEIPT_ID = {{0}} AND EXECUTE_RPSTEP_SC=30 ;";
                                repository.ExecuteSqlCommand(detailListSql, Detaillpnmodel.RECEIPT_ID);
                            }
                            else
                            {
                                // Fully palletized: only the last call in the batch moves the
                                // header to 30 and completes the flow. Earlier calls keep the
                                // header at 25. In both cases the detail line below still receives
                                // 30.
                                receiptstatus_sc = 30;
                                if (isLast)
                                {
                                    var headerSql = $"  UPDATE RECEIPT SET RECEIPT_STATUS_SC={receiptstatus_sc}, UPDATED_DATE='{DateTime.Now}' WHERE RECEIPT_ID = {{0}};";
                                    repository.ExecuteSqlCommand(headerSql, Detaillpnmodel.RECEIPT_ID);
                                    UpdateFlow(repository, Detaillpnmodel.RECEIPT_ID, flowStatusStr, ProcessStatus.Complete);
                                    var detailListSql = $"  UPDATE RECEIPT_PROCESS_LIST SET PROCESS_STATUS= 30, EXECUTE_E_DATE= '{DateTime.Now}', UPDATED_DATE= '{DateTime.Now}' WHERE RECEIPT_ID = {{0}} AND EXECUTE_RPSTEP_SC=30 ;";
                                    repository.ExecuteSqlCommand(detailListSql, Detaillpnmodel.RECEIPT_ID);
                                }
                                else
                                {
                                    var headerSql = $"  UPDATE RECEIPT SET RECEIPT_STATUS_SC=25, UPDATED_DATE='{DateTime.Now}' WHERE RECEIPT_ID = {{0}};";
                                    repository.ExecuteSqlCommand(headerSql, Detaillpnmodel.RECEIPT_ID);
                                    UpdateFlow(repository, Detaillpnmodel.RECEIPT_ID, flowStatusStr, ProcessStatus.Processing);
                                    var detailListSql = $" UPDATE RECEIPT_PROCESS_LIST SET PROCESS_STATUS= 20, EXECUTE_B_DATE= '{DateTime.Now}', UPDATED_DATE= '{DateTime.Now}' WHERE RECEIPT_ID = {{0}} AND EXECUTE_RPSTEP_SC=30 ;";
                                    repository.ExecuteSqlCommand(detailListSql, Detaillpnmodel.RECEIPT_ID);
                                }
                            }
                            // The quantity is added to the stored value instead of replacing it,
                            // so calling twice with the same input counts it twice.
                            var detailSql = $" UPDATE  RECEIPT_DETAIL  SET  PALLETIZED_QTY =PALLETIZED_QTY+{Detaillpnmodel.PALLETIZED_QTY},RECEIPT_STATUS_SC={receiptstatus_sc}  WHERE RECEIPT_ID ={{0}} AND LINE_ID  = {{1}} ";
                            repository.ExecuteSqlCommand(detailSql, Detaillpnmodel.RECEIPT_ID, Detaillpnmodel.RECEIPT_LINE_ID);
                            // This update uses the matched row's LINE_ID rather than the incoming
                            // one.
                            var detailLpnSql = $" UPDATE  RECEIPT_DETAIL_LPN  SET  PALLETIZED_QTY =PALLETIZED_QTY+{Detaillpnmodel.PALLETIZED_QTY}  WHERE RECEIPT_ID ={{0}} AND LINE_ID  = {{1}} ";
                            repository.ExecuteSqlCommand(detailLpnSql, Detaillpnmodel.RECEIPT_ID, detaillpnmodel.LINE_ID);
                        }
                        else
                        {
                            // Insert path: a new LINE_ID comes from the RECEIPT_DETAIL_LPN number
                            // sequence. A quantity of zero or below is rejected, and this check
                            // guards only newly inserted rows.
                            Detaillpnmodel.LINE_ID = _nextNumberGenService.GenNextNumStr("RECEIPT_DETAIL_LPN", null);
                            if (Detaillpnmodel.PALLETIZED_QTY <= 0)
                            {
                                throw new BusinessException(C.R("码盘数量不能小于0"));
                            }
                            repository.Insert(Detaillpnmodel);
                            int receiptstatus_sc;
                            if (receiptDetailLpn1.EXPECTED_QTY > oldPalletizedQty + Detaillpnmodel.PALLETIZED_QTY)
                            {
                                receiptstatus_sc = 25;
                                var headerSql = $"  UPDATE RECEIPT SET RECEIPT_STATUS_SC={receiptstatus_sc}, UPDATED_DATE='{DateTime.Now}' WHERE RECEIPT_ID = {{0}};";
                                repository.ExecuteSqlCommand(headerSql, Detaillpnmodel.RECEIPT_ID);
                                UpdateFlow(repository, Detaillpnmodel.RECEIPT_ID, flowStatusStr, ProcessStatus.Processing);
                                var detailListSql = $"  UPDATE RECEIPT_PROCESS_LIST SET PROCESS_STATUS= 20, EXECUTE_B_DATE= '{DateTime.Now}', UPDATED_DATE= '{DateTime.Now}' WHERE RECEIPT_ID = {{0}} AND EXECUTE_RPSTEP_SC=30 ;";
                                repository.ExecuteSqlCommand(detailListSql, Detaillpnmodel.RECEIPT_ID);
                            }
                            else
                            {
                                receiptstatus_sc = 30;
                                if (isLast)
                                {
                                    var headerSql = $"  UPDATE RECEIPT SET RECEIPT_STATUS_SC={receiptstatus_sc}, UPDATED_DATE='{DateTime.Now}' WHERE RECEIPT_ID = {{0}};";
                                    repository.ExecuteSqlCommand(headerSql, Detaillpnmodel.RECEIPT_ID);
                                    UpdateFlow(repository, Detaillpnmodel.RECEIPT_ID, flowStatusStr, ProcessStatus.Complete);
                                    // If the call is both first and last, the process list gets
                                    // its begin and end dates in the same update. Otherwise only
                                    // the end date is set here, because an earlier call has
                                    // already set the begin date.
                                    if (isFirst)
                                    {
                                        var detailListSql = $"  UPDATE RECEIPT_PROCESS_LIST SET PROCESS_STATUS= 30,EXECUTE_B_DATE= '{DateTime.Now}', EXECUTE_E_DATE= '{DateTime.Now}', UPDATED_DATE= '{DateTime.Now}' WHERE RECEIPT_ID = {{0}} AND EXECUTE_RPSTEP_SC=30 ;";
                                        repository.ExecuteSqlCommand(detailListSql, Detaillpnmodel.RECEIPT_ID);
                                    }
                                    else
                                    {
                                        var detailListSql = $"  UPDATE RECEIPT_PROCESS_LIST SET PROCESS_STATUS= 30, EXECUTE_E_DATE= '{DateTime.Now}', UPDATED_DATE= '{DateTime.Now}' WHERE RECEIPT_ID = {{0}} AND EXECUTE_RPSTEP_SC=30 ;";
                                        repository.ExecuteSqlCommand(detailListSql, Detaillpnmodel.RECEIPT_ID);
                                    }
                                }
                                else
                                {
                                    var headerSql = $"  UPDATE RECEIPT SET RECEIPT_STATUS_SC=25, UPDATED_DATE='{DateTime.Now}' WHERE RECEIPT_ID = {{0}};";
                                    repository.ExecuteSqlCommand(headerSql, Detaillpnmodel.RECEIPT_ID);
                                    UpdateFlow(repository, Detaillpnmodel.RECEIPT_ID, flowStatusStr, ProcessStatus.Processing);
                                    var detailListSql = $"  UPDATE RECEIPT_PROCESS_LIST SET PROCESS_STATUS= 20, EXECUTE_B_DATE= '{DateTime.Now}', UPDATED_DATE= '{DateTime.Now}' WHERE RECEIPT_ID = {{0}} AND EXECUTE_RPSTEP_SC=30 ;";
                                    repository.ExecuteSqlCommand(detailListSql, Detaillpnmodel.RECEIPT_ID);
                                }
                            }
                            // Unlike the merge path, only RECEIPT_DETAIL is incremented here. The
                            // new LPN row already carries its quantity from the insert.
                            var detailSql = $" UPDATE  RECEIPT_DETAIL  SET  PALLETIZED_QTY =PALLETIZED_QTY+{Detaillpnmodel.PALLETIZED_QTY},RECEIPT_STATUS_SC={receiptstatus_sc}  WHERE RECEIPT_ID ={{0}} AND LINE_ID  = {{1}} ";
                            repository.ExecuteSqlCommand(detailSql, Detaillpnmodel.RECEIPT_ID, Detaillpnmodel.RECEIPT_LINE_ID);
                        }

                        // The unit of work is saved before the explicit transaction commits, so
                        // its pending changes, including the insert, are written inside the same
                        // transaction.
                        unitOfWork.Commit(true);
                        trans.Commit();
                    }
                    catch (Exception e)
                    {
                        // The whole exception is serialized into the log together with the receipt
                        // ID before any rollback is tried.
                        LogEx.LogInfo(C.R($"CreateOrUpdateReceiptDetailLpn,入库单{receiptid}异常:{JsonConvert.SerializeObject(e)}"));
                        try
                        {
                            // A rollback failure is only logged at debug level, so the original
                            // error is still the one reported to the caller.
                            trans.Rollback();
                            unitOfWork.Reset();
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogDebug(ex.Message);
                        }
                        // Only the original message carries over into the BusinessException that
                        // is rethrown.
                        throw new BusinessException(e.Message);
                    }
                }
            }
        }

        #endregion
    }
}
