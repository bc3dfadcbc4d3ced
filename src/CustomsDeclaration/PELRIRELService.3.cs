/*
 * Receives a pallet (LPN) and puts it away in one step. It builds receiving lines for the pallet
 * and locks the affected receipt lines. For each receipt it runs receiving and manual putaway to
 * the first location suggested by the putaway rule, then tags the resulting putaway task details
 * with the staging and inbound positions. It updates the LPN status and commits everything in one
 * database transaction before sending a message. Suggested locations come from the SKU rule's
 * putaway rule or the owner's, limited to active rule lines. Validation helpers throw
 * BusinessException with localized text.
 */
using Autofac.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Applications.Common;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Query;
using SCM.Contract.Common.Equality;
using SCM.Contract.Common.ExceptionManager;
using SCM.Contract.Common.ModelEx;
using SCM.Contract.Common.Utility;
using SCM.Contract.Message.Entity.DTO;
using SCM.Contract.Message.Mapper;
using SCM.Contract.Message.Service;
using SCM.Contract.TMS7.Dto.Mapper;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.Constant.Dictionary;
using SCM.Contract.WMS7.DataCollection.Define;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.WMS7.DTO.Api;
using SCM.Contract.WMS7.DTO.ASN;
using SCM.Contract.WMS7.DTO.Common;
using SCM.Contract.WMS7.DTO.IVT;
using SCM.Contract.WMS7.Log.CYT_JF;
using SCM.Contract.WMS7.Log.Mq;
using SCM.Contract.WMS7.Tabloid;
using SCM.Contract.WMS7.ThirdParty;
using SCM.Contract.WMS7.TransportPlanning;
using SCM.TMS7.Dto.Transport;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Click;
using SCM.WMS7.DTO.DataCollection;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.ThirdParty.CYT_CC;
using SCM.WMS7.DTO.ThirdParty.CYT_JF;
using SCM.WMS7.DTO.ThirdParty.KA_DC;
using SCM.WMS7.DTO.ThirdParty.KA_QAM;
using SCM.WMS7.DTO.ThirdParty.WIS;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.Contract;
using SCM.WMS7.Proxy.Open.TYD;
using SCM.WMS7.Proxy.Open.UDZY;
using SCM.WMS7.Proxy.Open.UFL;
using SCM.WMS7.Proxy.Open.WIS;
using SCM.WMS7.Proxy.Open.WMJK;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.AssemblyHandler;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.DataCollection;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using yotta.common.dbaccess.dto;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PELRIRELService : BaseService, ICYTJFService, SCM.WMS7.Service.Common.ApplicationService.IAppService, ICustomizedAllocateStrategy
    {
        /// <summary>
        /// 收货并上架
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="lpnStatus"></param>
        /// <param name="temporaryPosition"></param>
        /// <param name="inboundPosition"></param>
        /// <param name="locCount"></param>
        public void LpnReceving(string lpnId, string lpnStatus, string temporaryPosition, string inboundPosition, List<SCM.WMS7.DTO.Edit.ReceiptDetailHistoryEditDTO> recevingDetailList, int locCount, bool isRepPutaway)
        {
            // The inbound position is looked up among active CategoryPsc2 codes only to get its
            // CodeName. If it is not found, ASSIGN_BY becomes an empty string instead of raising
            // an error.
            var codeCategoryDatas = GetPrivateSysCodeList("CategoryPsc2");
            var inboundPositionInfo = codeCategoryDatas.Where(a => a.CodeID == inboundPosition).FirstOrDefault();
            // Location is passed as "", so the generated rows carry no location. Grouping by
            // RECEIPT_ID lets each receipt be received and put away separately below.
            var groups = OraganizeReceiptDetailHistoryEditDTO(lpnId, recevingDetailList, "").GroupBy(x => x.RECEIPT_ID);
            // One lock entry is built per receipt, listing its line ids. The lock is taken before
            // the transaction opens and is released when the using block ends, after commit or
            // rollback.
            var orderDetailActionList = groups.Select(x => new OrderDetailAction { OrderId = x.Key, LineIds = x.Select(n => n.RECEIPT_LINE_ID).ToList() }).ToList();
            using (var qLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", orderDetailActionList))
            {
                // The warehouse id is set on the lock before Lock is called.
                qLock.SetWhId(SCM.WMS7.Service.Common.CommonMethod.GetWhGid(_unity));
                qLock.Lock();
                // Opened on the unit of work's own DataContext, so _unitofWork.Commit saves inside
                // this ReadCommitted transaction. The changes become durable only at
                // dbTransaction.Commit.
                var dbTransaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                PutawayProcessor putawayProcessor = _unity.Resolve<PutawayProcessor>();
                ReceivingProcessor receivingIntoProcessor = _unity.Resolve<ReceivingProcessor>();
                string suggestLoc = string.Empty;
                try
                {
                    // Applied once, before any group runs, so every receipt is received with the
                    // same lot attribute setting.
                    receivingIntoProcessor.SetLotAttributeInfo(new LotAttributeInfo { NoUsedLot = true });
                    // The suggestion uses only the first requested line, so every receipt on the
                    // pallet goes to the same location. An empty recevingDetailList makes First
                    // throw here, inside the try, which triggers the rollback path.
                    var receiptDetailModel = _repo.GetByID<receipt_detail>(recevingDetailList.First().RECEIPT_ID, recevingDetailList.First().RECEIPT_LINE_ID);
                    var cyjfSettingLoc = CalcSuggestLoc(receiptDetailModel.OWNER_ID, receiptDetailModel.SKU_OWNER_ID, receiptDetailModel.SKU_ID);
                    CheckLocExists(cyjfSettingLoc);
                    // CheckLocExists above guarantees the list is non-empty, so First cannot fail.
                    suggestLoc = cyjfSettingLoc.First();
                    foreach (var group in groups)
                    {
                        receivingIntoProcessor.SetProcessData(group.ToList());
                        // Exceute runs for this receipt's rows, and its resulting Data feeds
                        // CreatePutaway on the next lines.
                        receivingIntoProcessor.Exceute(group.Key);
                        putawayProcessor.SetProcessData(group.Key);
                        var putawayModels = putawayProcessor.CreatePutaway(receivingIntoProcessor.Data);
                        // Re-applies the receipt id after CreatePutaway so the ManualPutaway calls
                        // below run against this receipt.
                        putawayProcessor.SetProcessData(group.Key);
                        foreach (var putawayItem in putawayModels)
                        {
                            // Each putaway line is moved in full (its RECEIVED_QTY) to the single
                            // suggested location.
                            putawayProcessor.ManualPutaway(putawayItem.LINE_ID, suggestLoc, putawayItem.RECEIVED_QTY);
                            // Task details are matched on receipt, putaway line and receipt line
                            // together.
                            var putawayTaskList = _repo.GetByQuery<putaway_task_detail>(d => d.RECEIPT_ID == putawayItem.RECEIPT_ID && d.PT_LINE_ID == putawayItem.LINE_ID && d.RECEIPT_LINE_ID == putawayItem.RECEIPT_LINE_ID);
                            if (putawayTaskList != null && putawayTaskList.Count > 0)
                            {
                                putawayTaskList.ForEach(d =>
                                {
                                    // Only a repeated putaway sets PTD_UDF1 to "Y"; otherwise the
                                    // field is left untouched.
                                    if (isRepPutaway == true)
                                    {
                                        d.PTD_UDF1 = "Y";
                                    }
                                    // GET_BY receives the staging position code, while ASSIGN_BY
                                    // receives the inbound position's display name.
                                    d.GET_BY = temporaryPosition;
                                    d.ASSIGN_BY = inboundPositionInfo == null ? "" : inboundPositionInfo.CodeName;
                                    _repo.Update(d);
                                });
                            }
                        }
                    }
                    // Status is written to LPN_UDF1 inside the same transaction, so it rolls back
                    // with the receipt if anything fails.
                    UpdateLpn(lpnId, lpnStatus);
                    // The unit of work is saved first and the transaction committed second; the
                    // reverse order would commit nothing.
                    _unitofWork.Commit();
                    dbTransaction.Commit();

                    // Runs only after the commit, so the message describes saved data. The key
                    // joins the warehouse gid and lpnId, with a null lpnId sent as "".
                    SendMessage(C.R("RF立库收货上架"), JsonConvert.JsonSerializer(new
                    {
                        temporaryPosition,
                        inboundPosition,
                        lpnId,
                        suggestLoc,
                        whId = _wh.WH_GID
                    }), $"{_wh.WH_GID}|{lpnId}", lpnId ?? "", "LpnReceving[立库收货上架提交]");
                }
                catch (Exception exception)
                {
                    // The whole exception is serialized into the info log together with the LPN
                    // id.
                    LogEx.LogInfo($"LPN【{lpnId}】收货上架失败,原因:{JsonConvert.JsonSerializer(exception)}");
                    try
                    {
                        // Tracked changes are reset before rolling back. A failing rollback is
                        // only logged at debug level, so the original exception is still rethrown
                        // by throw.
                        _unitofWork.Reset();
                        dbTransaction.Rollback();
                    }
                    catch (Exception e)
                    {
                        LogEx.LogDebug(e.Message);
                    }
                    throw;
                }
                finally
                {
                    // Disposes the transaction on every path; the lock is released afterwards when
                    // the using block exits.
                    dbTransaction?.Dispose();
                }
            }

        }

        #region 获取路径
        /// <summary>
        /// Resolves the putaway rule in order: the SKU must exist under OwnerId, then the SKU rule
        /// is read under SkuOwnerId or, if that is null, OwnerId. Example: SkuOwnerId null and
        /// OwnerId "O1" makes both the rule lookup and the error messages use "O1".
        /// </summary>
        public List<string> CalcSuggestLoc(string ownerId, string skuOwnerId, string skuId)
        {
            var request = new SuggestLocRequestDTO();
            request.OwnerId = ownerId;
            request.SkuId = skuId;
            request.SkuOwnerId = skuOwnerId;

            var skuModel = cacheOwnerInfo.GetSku(request.OwnerId, request.SkuId);
            CheckSkuExists(skuModel, request.OwnerId, request.SkuId);

            var skuRuleModel = cacheOwnerInfo.GetSkuRule(request.SkuOwnerId ?? request.OwnerId, request.SkuId);
            CheckSkuRuleExists(skuRuleModel, request.SkuOwnerId ?? request.OwnerId, request.SkuId);

            // The SKU rule's PUTAWAY_RULE_ID wins, and the owner's rule is used only when the SKU
            // rule has none.
            var ruleId = skuRuleModel.PUTAWAY_RULE_ID ?? cacheOwnerInfo.GetOwner(request.OwnerId).PUTAWAY_RULE_ID;
            CheckSettingPutawayRuleExists(ruleId, request.SkuOwnerId ?? request.OwnerId, request.SkuId);

            // Only active lines of the rule are passed on; an empty result is rejected by
            // CheckPutawayRuleExists.
            var details = _repo.GetByQuery<putaway_rule_detail>(n => n.PUTAWAY_RULE_ID == ruleId && n.IS_ACTIVE == "Y");

            return CalcSuggestLoc(request, ruleId, details);
        }

        /// <summary>The suggested locations of request under putaway rule ruleId, limited to the lines of ruleDetails (as PutawayProcessor.CalcSuggestLoc).</summary>
        private List<string> CalcSuggestLoc(SuggestLocRequestDTO request, string ruleId, List<putaway_rule_detail> ruleDetails)
        {
            CheckPutawayRuleExists(ruleDetails, ruleId);
            // The options restrict the suggestion to the listed active rule line ids, so inactive
            // lines are never considered.
            var options = new SuggestLocOptions { PutawayRuleId = ruleId, putawayRuleLineIds = ruleDetails.Select(n => n.LINE_ID).ToList() };
            return _unity.Resolve<IReceiptService>().CalcSuggestLocIds(request, options).LocIds;
        }

        /// <summary>Full receiving lines (ReceivingProcessor.GenerateRDH) on pallet lpnId and location locId for the receipt line and quantity of each requested line.</summary>
        private List<ReceiptDetailHistoryEditDTO> OraganizeReceiptDetailHistoryEditDTO(string lpnId, List<ReceiptDetailHistoryEditDTO> details, string locId)
        {
            var processor = _unity.Resolve<ReceivingProcessor>();
            var result = new List<ReceiptDetailHistoryEditDTO>();
            foreach (var item in details)
            {
                // Each requested line must exist as a receipt_detail. GenerateRDH may return
                // several rows per request, so the result can be longer than details.
                var detail = _repo.GetByID<receipt_detail>(item.RECEIPT_ID, item.RECEIPT_LINE_ID);
                detail.CheckExists(SCM.WMS7.DTO.Enum.Tips.DATA);
                result.AddRange(processor.GenerateRDH(detail, item.RECEIVED_QTY, lpnId, locId));
            }
            return result;
        }



        private void CheckPutawayRuleExists(List<putaway_rule_detail> ruleDetails, string ruleId)
        {
            // Rejects a rule that has no active detail lines.
            if (ruleDetails.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有规则明细"), C.R("PUTAWAY_RULE_ID"), ruleId));
            }
        }
        private void CheckSettingPutawayRuleExists(string ruleId, string ownerId, string skuId)
        {
            // Both null and empty rule ids count as not configured.
            if (string.IsNullOrEmpty(ruleId))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]没有设置{4}"), C.R("OWNER_ID"), ownerId, C.R("SKU_ID"), skuId, C.R("PUTAWAY_RULE_ID")));
            }
        }
        private void CheckSkuRuleExists(SCM.WMS7.Model.Models.sku_rule skuRule, string ownerId, string skuId)
        {
            if (skuRule == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不存在或已删除"), C.R("OWNER_ID"), ownerId, C.R("SKU_ID"), skuId));
            }
        }
        private void CheckSkuExists(sku sku, string ownerId, string skuId)
        {
            if (sku == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不存在货已删除"), C.R("OWNER_ID"), ownerId, C.R("SKU_ID"), skuId));
            }

        }
        /// <summary>
        /// Null and empty suggestion lists are both rejected, so callers may take the first element
        /// safely.
        /// </summary>
        private void CheckLocExists(List<String> suggestLocs)
        {
            if (suggestLocs == null || !suggestLocs.Any())
            {
                throw new BusinessException(C.R("未建议到符合条件的货位,请检查!"));
            }
        }

        #endregion

        #region LPN

        /// <summary>
        /// isClearUdf2 defaults to false, so LpnReceving keeps LPN_UDF2 and only replaces LPN_UDF1.
        /// AutoFillModelData runs on the model before it is passed to Update.
        /// </summary>
        void UpdateLpn(string lpnId, string lpnStatus, bool isClearUdf2 = false)
        {
            var lpnModel = _repo.GetByID<lpn>(lpnId);
            CheckLpnExists(lpnModel);
            lpnModel.LPN_UDF1 = lpnStatus;
            if (isClearUdf2)
            {
                lpnModel.LPN_UDF2 = string.Empty;
            }
            AutoFillModelData(lpnModel);
            _repo.Update(lpnModel);
        }
        private void CheckLpnExists(lpn lpnModel)
        {
            if (lpnModel == null)
            {
                throw new BusinessException(C.R("托盘条码不存在,请检查!"));
            }
        }
        #endregion


        #region 暂存口/入库口
        /// <summary>
        /// Gives different errors for an empty CategoryPsc1 list and for a code missing from it.
        /// The code match is exact on CodeID.
        /// </summary>
        private void CheckTemporaryPositionExists(string temporaryPosition)
        {
            var codeCategoryDatas = GetPrivateSysCodeList("CategoryPsc1");
            if (codeCategoryDatas == null || !codeCategoryDatas.Any())
            {
                throw new BusinessException(C.R("暂存口不存在,请检查基础资料设置[CategoryPsc1]!"));
            }
            if (!codeCategoryDatas.Any(s => s.CodeID == temporaryPosition))
            {
                throw new BusinessException(C.R("暂存口[" + temporaryPosition + "]不存在,请检查基础资料设置[CategoryPsc1]!"));
            }
        }
        /// <summary>
        /// Validates the given code against the inbound-position category CategoryPsc2, not the
        /// staging category.
        /// </summary>
        private void CheckTheWarehouse(string temporaryPosition)
        {
            var codeCategoryDatas = GetPrivateSysCodeList("CategoryPsc2");
            if (codeCategoryDatas == null || !codeCategoryDatas.Any())
            {
                throw new BusinessException(C.R("入库口不存在,请检查基础资料设置[CategoryPsc2]!"));
            }
            if (!codeCategoryDatas.Any(s => s.CodeID == temporaryPosition))
            {
                throw new BusinessException(C.R("入库口[" + temporaryPosition + "]不存在,请检查基础资料设置[CategoryPsc2]!"));
            }

        }

        /// <summary>
        /// Fetches one page of at most 9999 active codes of the given type, sorted by CodeID. Codes
        /// beyond that page are not returned. The search is passed by ref to the configuration
        /// client.
        /// </summary>
        private List<PrivateSysCodeQueryDTO> GetPrivateSysCodeList(string codeType)
        {
            SearchParameters search = new SearchParameters()
            {
                PageInfo = new PageInfo()
                {
                    CurrentPage = 1,
                    PageSize = 9999,
                    SortField = "CodeID",
                },
            };
            search.QueryModel.Items.Add(new ConditionItem() { Field = "CodeType", Method = QueryMethod.EqualTo, Value = codeType });
            search.QueryModel.Items.Add(new ConditionItem() { Field = "IS_ACTIVE", Method = QueryMethod.EqualTo, Value = "Y" });
            return SCM.WMS7.Proxy.ThirdParty.SCMConfigrationClinet.GetInstance().GetQueryPrivateSysCodeList(ref search);
        }
        #endregion
    }
}
