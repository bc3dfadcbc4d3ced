/*
 * Computes suggested putaway locations for a receipt line, records empty-LPN receipts, flags
 * finished putaway task details for posting, and validates receipt input. CalcSuggestLocIds
 * settles the pack, SKU and putaway rule first. It then walks the active rule lines, and for each
 * line walks the location groups built for it, until a strategy implementor returns locations.
 * EmptyLpnReceipt either adds a line to the day's EmptyLpn receipt or creates a new receipt, then
 * receives the line's expected quantity. The private Check helpers throw BusinessException when a
 * required record or id is missing.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Const;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.HttpClient.Const;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Message;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log.IService;
using SCM.Contract.Message;
using SCM.Contract.Mobile;
using SCM.Contract.Mobile.DTOModels;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.ITaskProcessService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.CommandService;
using SCM.WMS7.DTO.Api.Rabbit.MessageBody.TC;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ExportView;
using SCM.WMS7.DTO.ImportView;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.PutawayLocGroup;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.SuggestLoc;
using SCM.WMS7.Service.Common.WcsProreties;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class ReceiptService
    {
        /// <summary>
        /// 计算建议库位
        /// </summary>
        /// <param name="request">建议库位请求（收货单号、商品、货主、包装、箱号等）</param>
        /// <param name="options">其他需要的条件</param>
        /// <returns></returns>
        public SuggectLocResponseDTO CalcSuggestLocIds(SuggestLocRequestDTO request, SuggestLocOptions options)
        {
            WorkContextExtensions.Resolve<CacheOwnerInfo>(_unity);

            // The receipt-detail lookup runs only when a receipt id is given; otherwise the pack
            // falls back to the SKU default further down.
            if (!string.IsNullOrEmpty(request.ReceiptId))
            {
                // Entered when no pack was passed, or when the detail check is required; a null
                // options object counts as required. A caller that passes a PackId and sets
                // IsNotCheckReceiptDetail skips the lookup entirely.
                if (string.IsNullOrEmpty(request.PackId) || options?.IsNotCheckReceiptDetail != true)
                {
                    var search = CommonMethod.BuildSearchParameters(1,
                       new ConditionItem { Field = "RECEIPT_ID", Value = request.ReceiptId },
                       new ConditionItem { Field = "SKU_ID", Value = request.SkuId });
                    // Only the first detail for this receipt and SKU is used, so one row is
                    // enough.
                    search.PageInfo.PageSize = 1;
                    receipt_detail detail = SearchReceiptDetails(search).FirstOrDefault();
                    // A null detail list from _relatedData yields a null detail rather than an
                    // exception here.
                    if (detail == null)
                    {
                        //直接收货 预期明细为空时去缓存里查找
                        detail = _relatedData.GetDetails()?.AsQueryable().Where(search.QueryModel).FirstOrDefault();
                    }
                    // When a detail is found, its PACK_ID replaces any PackId the caller passed.
                    // For example, a request with pack P2 on a line stored with P1 is computed
                    // with P1.
                    if (detail != null)
                    {
                        //按包装明细循环计算建议库位 1.查议库位不传PackId会初始化第一个  2.修改明细包装无法根据原订单包装获取建议库位
                        request.PackId = detail.PACK_ID;
                    }
                    // With checks on, a missing detail throws here even though the pack was
                    // already handled.
                    if (options?.IsNotCheckReceiptDetail != true)
                    {
                        CheckHasSku(detail, request.ReceiptId, request.SkuId);
                    }
                }
            }


            // The SKU owner falls back to OwnerId only when SkuOwnerId is null, not when it is
            // empty.
            sku sku = _cacheOwner.GetSku(request.SkuOwnerId ?? request.OwnerId, request.SkuId);
            CheckHasSku(sku, request.SkuOwnerId ?? request.OwnerId, request.SkuId);

            sku_rule skuRule = _cacheOwner.GetSkuRule(request.SkuOwnerId ?? request.OwnerId, request.SkuId);
            CheckHasSkuRule(skuRule, request.SkuOwnerId ?? request.OwnerId, request.SkuId);

            //SKU有设置上架规则则优先使用，否则使用货主
            string RULE_ID = null;
            // Rule precedence is an explicit option id first, then, for move putaway, the SKU's
            // move rule or the owner's, and otherwise the SKU's putaway rule or the owner's. The
            // ?? operator falls back to the owner only on null, so an empty SKU rule id reaches
            // the check below and throws.
            if (!string.IsNullOrWhiteSpace(options?.PutawayRuleId))
            {
                RULE_ID = options.PutawayRuleId;
            }
            else if (options?.IsMovePutaway == true)
            {
                // The owner fallback uses OwnerId even when SkuOwnerId was used for the SKU.
                RULE_ID = skuRule.MOVE_PUTAWAY_RULE_ID ?? _cacheOwner.GetOwner(request.OwnerId).MOVE_PUTAWAY_RULE_ID;
            }
            else
            {
                RULE_ID = skuRule.PUTAWAY_RULE_ID ?? _cacheOwner.GetOwner(request.OwnerId).PUTAWAY_RULE_ID;
            }
            CheckHasSettingPutawayRule(RULE_ID, request.SkuOwnerId ?? request.OwnerId, request.SkuId);

            //上架规则明细
            List<putaway_rule_detail> ruleDetails =
                ruleInfo.GetPutawayRuleDetails(RULE_ID).Where(x => x.IS_ACTIVE == "Y").OrderBy(x => x.SEQ_NO).ThenBy(x => x.LINE_ID).ToList();
            // The rule lines above are the active ones, ordered by SEQ_NO and then LINE_ID.
            // Restricting them to the requested line ids keeps that order, but it can leave the
            // list empty.
            if (options?.putawayRuleLineIds != null && options.putawayRuleLineIds.Any())
            {
                //存在指定建议库位的情况
                ruleDetails = ruleDetails.Where(w => options.putawayRuleLineIds.Contains(w.LINE_ID)).ToList();
            }

            // Throws when no active line remains, including when the line-id filter removed every
            // line.
            CheckHasPutawayRule(ruleDetails, RULE_ID);

            //计算建议库位
            if (request.Lot == null) request.Lot = new LotAttributeDTO();
            // These defaults are written into the caller's request object, so the caller sees them
            // after the call.
            if (string.IsNullOrEmpty(request.Lot.SKU_PROPERTY))
            {
                request.Lot.SKU_PROPERTY = "OK";
            }

            // With no receipt detail and no caller pack, the SKU's default pack is used.
            if (string.IsNullOrEmpty(request.PackId))
            {
                request.PackId = sku.PACK_ID;
            }

            // The first non-empty result wins: lines in sequence order, groups in provider order.
            // Later lines and groups are never evaluated. If none yields a location, an empty
            // LocIds list is returned and LimitQty and RuleDetail stay at their defaults.
            foreach (var rule in ruleDetails)
            {
                //策略类型
                putaway_strategy strategy = ruleInfo.GetPutawayStrategy(rule.PUTAWAY_STRATEGY_ID);
                // Each rule line gets its own implementor, chosen by the BUSINESS_TYPE of the
                // line's strategy. Every implementor receives the same related data and options.
                PutawaySuggestLocService implementor = PutawaySuggestLocFactory.CreateInstace(_unity, strategy.BUSINESS_TYPE);

                implementor.SetRelatedData(_relatedData);

                implementor.SetOptions(options);
                //拣货站位清单

                IPutawayLocGroup locGroupService = _unity.Resolve<IPutawayLocGroup>(string.IsNullOrEmpty(rule.LOC_GROUP_MODE) ? LocGroupMode.Area.ToString() : rule.LOC_GROUP_MODE);

                // The group service is resolved by the line's LOC_GROUP_MODE, or by Area when that
                // is empty. Its options must be set before Init is called, and Init runs before
                // the groups are enumerated.
                locGroupService.SetPTOptions(new PutawayOptions()
                {
                    PutawayType = PtType.RECEIPT.ToString(),//区分是收货还是移动上架
                    PriorityPassage = request.PriorityPassage,
                    Rule = rule,                        //上架规格
                    PriorityPassageList = request.PriorityPassageList
                });
                //排序
                locGroupService.Init();

                //根据配置情况,拣货站位 或 库区, 分组情况循环
                foreach (PutawayLocGroupProvider item in locGroupService)
                {
                    // The same implementor is reused for every group of this line, so the rule and
                    // the current group are set again before each calculation.
                    implementor.SetRule(rule);
                    implementor.SetPutawayLocGroup(item);
                    List<string> sugLocIds = implementor.CalcSuggestLocIds(request);

                    if (sugLocIds.Count > 0)
                    {
                        // When an LPN is given and the options ask for one location per LPN, the
                        // first suggested location is registered against that LPN on the
                        // implementor.
                        if (!CommonMethod.CheckIsNull(request.LpnId) && implementor.Options.IsSameLpnToSameLoc)
                        {
                            implementor.Add(request.LpnId, sugLocIds.FirstOrDefault());
                        }
                        // LimitQty comes from the implementor's last calculation, and RuleDetail
                        // is the rule line that produced the locations.
                        return new SuggectLocResponseDTO()
                        {
                            LocIds = sugLocIds,
                            LimitQty = implementor.LimitQty,
                            RuleDetail = AutoMapperTool.Map<putaway_rule_detail, PutawayRuleDetailEditDTO>(rule)
                        };
                    }
                }
            }

            //没有找到建议库位
            return new SuggectLocResponseDTO()
            {
                LocIds = new List<string>()
            };
        }

        /// <summary>
        /// Throws when the filtered rule line list is empty.
        /// </summary>
        private void CheckHasPutawayRule(List<putaway_rule_detail> ruleDetails, string ruleId)
        {
            if (ruleDetails.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("ReceiptService_Check16"), C.R("PUTAWAY_RULE_ID"), ruleId));
            }
        }
        /// <summary>
        /// Throws when the resolved rule id is null or empty.
        /// </summary>
        private void CheckHasSettingPutawayRule(string ruleId, string ownerId, string skuId)
        {
            if (string.IsNullOrEmpty(ruleId))
            {
                throw new BusinessException(string.Format(C.R("ReceiptService_Check17"), 
                    C.R("OWNER_ID"), ownerId, C.R("SKU_ID"), skuId, C.R("PUTAWAY_RULE_ID")));
            }
        }
        private void CheckHasSku(sku sku, string ownerId, string skuId)
        {
            if (sku == null)
            {
                throw new BusinessException(string.Format(C.R("ReceiptService_Check18"),
                    C.R("OWNER_ID"), ownerId, C.R("SKU_ID"), skuId));
            }
        }
        /// <summary>
        /// Uses the same message key as the missing-SKU check.
        /// </summary>
        private void CheckHasSkuRule(sku_rule skuRule, string ownerId, string skuId)
        {
            if (skuRule == null)
            {
                throw new BusinessException(string.Format(C.R("ReceiptService_Check18"), 
                    C.R("OWNER_ID"), ownerId, C.R("SKU_ID"), skuId));
            }
        }
        /// <summary>
        /// This overload, picked by its receipt_detail parameter, reports a SKU that is absent from
        /// the receipt.
        /// </summary>
        private void CheckHasSku(receipt_detail detail, string receiptId, string skuId)
        {
            if (detail == null)
            {
                throw new BusinessException(string.Format(C.R("ReceiptService_Check19"), 
                    C.R("RECEIPT_ID"), receiptId, C.R("SKU_ID"), skuId));
            }
        }

        /// <summary>
        /// Validates the LPN and the location, then looks for an EmptyLpn receipt created today.
        /// When one exists a detail line is appended to it; otherwise a new receipt is created. The
        /// new line's EXPECTED_QTY is then received at loc.
        /// </summary>
        public void EmptyLpnReceipt(string skuId, string lpnId, decimal ExpectedQty, string loc, string ownerId, string extId, DTO.Api.UDFSettingDTO DetailUdf = null)
        {
            //验证箱号不存在
            CheckLpnInv(lpnId);
            // The location is validated only when its system setting switch is on.
            CheckLoc(loc);
            //验证当天单据
            InboundInfoService inboundInfoService = _unity.Resolve<InboundInfoService>();
            var repService = _unity.Resolve<ReceiptAppService>();

            // The window is half-open, from midnight today to midnight tomorrow. A call at 15:30
            // matches receipts created from 00:00 up to, but not including, 00:00 the next day.
            DateTime startDate = DateTime.Now.Date;
            DateTime endDate = DateTime.Now.AddDays(1).Date;
            // The query is still deferred, so the external-id filter added below runs in the same
            // database query at ToList.
            var q = _repo.GetQueryableByQuery<receipt>(x => x.RECEIPT_TYPE_SC == "EmptyLpn" && x.CREATED_DATE >= startDate && x.CREATED_DATE < endDate, false);
            
            ReceiptDetailEditDTO ReceiptDetailEdit = new ReceiptDetailEditDTO();
            ReceiptDetailEdit.SKU_ID = skuId;
            ReceiptDetailEdit.LPN_ID = lpnId;
            ReceiptDetailEdit.EXPECTED_QTY = ExpectedQty;
            ReceiptDetailEdit.LOC = loc;

            // The LES case requires UDF2 to equal "LES" after trimming and ignoring case, and
            // extId to be non-blank. The same test decides the receipt source when a new receipt
            // is created.
            if (DetailUdf != null
                && !string.IsNullOrWhiteSpace(DetailUdf.UDF2) 
                && DetailUdf .UDF2.ToUpper().Trim() == "LES"
                && !string.IsNullOrWhiteSpace(extId))
            {
                q = q.Where(w => w.EXTERNAL_RECEIPT_ID == extId);
            }

            var ls = q.ToList();
            if (DetailUdf != null)
            {
                // Maps the DetailUdf values onto the detail DTO using the "RD_" prefix.
                DTO.AutoMapper.Extend(ReceiptDetailEdit, DetailUdf, "RD_");
            }
            string receiptId = string.Empty;
            decimal lineID = 0;
            // When several receipts match, the first one returned by the query is used.
            if (ls.Any())
            {
                var receipt = ls.First();
                // A fully received receipt is reopened as PartReceived and committed before the
                // new line is saved.
                if (receipt.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                {
                    receipt.RECEIPT_STATUS_SC = ReceiptStatus.PartReceived;
                    _repo.Update(receipt);
                    _unitofWork.Commit();
                }
                ReceiptDetailEdit.RECEIPT_ID = receipt.RECEIPT_ID;
                ReceiptDetailEdit.EXTERNAL_RECEIPT_ID = receipt.EXTERNAL_RECEIPT_ID;
                // 当天单据存在
                List<object> errObj = inboundInfoService.SaveReceiptDetail("", new List<object> { ReceiptDetailEdit }, receipt, _unity, _unitofWork
                        , null, false, false, false, true, true, true, null);
                // The first error entry is treated as a list, and its second item becomes the
                // exception message.
                if (errObj.Any())
                {
                    throw new BusinessException(Convert.ToString((errObj[0] as List<object>)[1]));
                }
                receiptId = receipt.RECEIPT_ID;
                // The line id is read from the same DTO that was passed to SaveReceiptDetail.
                lineID = ReceiptDetailEdit.LINE_ID;
                _unitofWork.Commit();
            }
            else
            {
                // Without an owner, the login user's default owner right is used. If no owner can
                // be found either way, the call throws.
                if (string.IsNullOrEmpty(ownerId))
                {
                    ownerId = UserContext.GetLoginUser().GetListOwnerRight()?.Find(x => x.IS_DEFAULT == "Y")?.OWNER_ID;
                }
                if (string.IsNullOrWhiteSpace(ownerId))
                {
                    throw new BusinessException(C.R("ReceiptService_Check20"));
                }
                ReceiptEditDTO receipt = new ReceiptEditDTO();
                {
                    receipt.OWNER_ID = ownerId;
                    receipt.RECEIPT_TYPE_SC = "EmptyLpn";
                    if (DetailUdf != null 
                        && !string.IsNullOrWhiteSpace(DetailUdf.UDF2)
                        && DetailUdf.UDF2.ToUpper().Trim() == "LES"
                        && !string.IsNullOrWhiteSpace(extId)
                    )
                    {
                        receipt.RECEIPT_ORDER_SOURCE_SC = "LES";
                        receipt.EXTERNAL_RECEIPT_ID = extId;
                        ReceiptDetailEdit.EXTERNAL_RECEIPT_ID = extId;
                    }
                    receipt.ReceiptDetailList = new List<ReceiptDetailEditDTO> { ReceiptDetailEdit };
                }
                // Any result with IS_OK "N" aborts the call with the first such error message.
                List<DTO.Other.SyncResult> RpMessage = repService.CreateReceiptAsPossible(new List<ReceiptEditDTO> { receipt }, "new");
                if (RpMessage.Any(x => x.IS_OK == "N"))
                {
                    throw new BusinessException(RpMessage.FirstOrDefault(x => x.IS_OK == "N").ERROR_MSG);
                }

                // The receipt id and line id are read back from the DTO that was passed to
                // CreateReceiptAsPossible.
                receiptId = receipt.RECEIPT_ID;
                lineID = receipt.ReceiptDetailList.First().LINE_ID;
            }
            // The detail is reloaded so the receiving record is generated from the stored line,
            // for its full EXPECTED_QTY at loc.
            var entity = _repo.GetByID<receipt_detail>(receiptId, lineID);
            var processorOrder = WorkContextExtensions.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor>(_unity);

            var Rdh = processorOrder.GenerateRDH(entity, entity.EXPECTED_QTY, null, loc);
            repService.ReceivingAsPossible(Rdh);
        }

        /// <summary>
        /// 验证库位
        /// </summary>
        private void CheckLoc(string loc)
        {
            // With the switch off, any loc value, even an empty one, passes.
            if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10207"))
            {

                if (string.IsNullOrEmpty(loc))
                {
                    throw new BusinessException(C.R("ReceiptService_Check22"));
                }
                var LocDetail =
                    _repo.Get<location>(x => x.LOC == loc);
                if (LocDetail == null)
                {
                    throw new BusinessException(string.Format(C.R("ReceiptService_Check23"), loc));
                }
                else
                {
                    // The status comparison ignores case, so "ok" also passes.
                    if (LocDetail.STATUS.ToUpper() != "OK")
                    {
                        throw new BusinessException(string.Format(C.R("ReceiptService_Check24"), loc));
                    }
                }
            }



        }
        /// <summary>
        /// 上架完成回传过账标记（参数为收货单号）
        /// </summary>
        /// <param name="receiptIds">收货单号</param>     
        public void PutawayPosting(List<string> receiptIds)
        {
            // Selects the task details of the given receipts that are still unsynced ("N") with
            // status 30, and marks each one "T". All updates are committed once; with no matches,
            // the commit still runs with nothing changed.
            var putawayTaskDetails = _repo.GetByQuery<putaway_task_detail>(x => receiptIds.Contains(x.RECEIPT_ID) && x.IS_EDI_SYNC_FLG == "N" && x.PT_STATUS_SC == 30);
            foreach (var item in putawayTaskDetails)
            {
                item.IS_EDI_SYNC_FLG = "T";
                _repo.Update(item);
            }

            _unitofWork.Commit();
        }

        /// <summary>
        /// 获取收货入库建议库位
        /// </summary>
        /// <param name="skuid"></param>
        /// <returns></returns>
        public string GetReceivingSuggestLOC(string ownerid, string skuid)
        {
            // Returns null at once when either id is empty, without touching the cache.
            if (string.IsNullOrEmpty(ownerid) || string.IsNullOrEmpty(skuid)) return null;

            var skuLoc = _cacheOwner.GetSkuLoc(ownerid, skuid);
            var sku = _cacheOwner.GetSku(ownerid, skuid);
            // Delegates to the inbound function with the cached SKU, SKU location, SKU rule and
            // owner; the second argument is passed as null.
            return _inboundFunctiion.GetReceivingLoc(_unity, null, sku, skuLoc, _cacheOwner.GetSkuRule(ownerid, skuid), _cacheOwner.GetOwner(ownerid));
        }


        /// <summary>
        /// Rejection is allowed only on an existing detail with status 10 whose rejected quantity
        /// does not exceed EXPECTED_QTY. For example, with an expected quantity of 5, a rejected
        /// quantity of 5 passes and 6 throws.
        /// </summary>
        public void CkeckUpdateRejectedQty(receipt_detail receiptDetail, decimal rejQty)
        {
            if (receiptDetail == null)
            {
                throw new BusinessException(C.R("Receipt_000002"));
            }
            if (receiptDetail.RECEIPT_STATUS_SC != 10)
            {
                throw new BusinessException(C.R("Receipt_000003"));
            }
            if (rejQty > receiptDetail.EXPECTED_QTY)
            {
                throw new BusinessException(C.R("Receipt_000004"));
            }
        }


    }
}
