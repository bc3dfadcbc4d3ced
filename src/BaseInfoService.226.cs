/*
 * Checks inbound and outbound validation strategies, such as shelf life, buyout or a per-strategy
 * result list, by first finding the validation rule detail that applies from cached owner, SKU,
 * receipt or shipping-order data, then running the validation objects set up for that rule.
 * GetValidationInRuleDetail and GetValidationOtRuleDetail are the shared lookups, and a null
 * result from them means no rule applies, so the check methods skip all work. Exceptions thrown by
 * a validation's Check reach the caller, except in CheckReceivingStrategy, which turns a
 * BusinessException into a failed result entry. The assembly and disassembly methods run their
 * services inside a ReadCommitted transaction and roll it back when anything throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.OutboundStrategy;
using SCM.WMS7.Service.Common.ReceivingStrategy;
using SCM.WMS7.Service.Common.Processor.GenerateLot.Customized;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// WMS API服务实现
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Runs only the shelf-life receiving check, against one history row built from the lot's
        /// produce and expire dates with the current time as receipt date; every path returns null,
        /// so a failed check shows up only as an exception from Check.
        /// </summary>
        public MessageInfo CheckReceivingStrategyShelfLife(string receiptId, string ownerId, string skuId, LotAttributeDTO lotInfo)
        {
            if (lotInfo == null)
            {
                // A missing lot skips the check entirely rather than failing it.
                return null;
            }

            // A null rule means neither the SKU rule nor the owner points to an inbound rule whose
            // filters match this receipt and SKU, so nothing is validated.
            var rule = GetValidationInRuleDetail(receiptId, ownerId, skuId);

            if (rule != null)
            {
                var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
                var sku = cacheOwnerInfo.GetSku(ownerId, skuId);
                var skuRule = cacheOwnerInfo.GetSkuRule(ownerId, skuId);
                ReceivingStrategyShelfLife validation = new ReceivingStrategyShelfLife(unity);
                // Options, history, rule and SKU data are all set on the validation before Check
                // is called.
                validation.SetPromptOptions("Prompt");
                validation.SetHistory(new List<receipt_detail_history>
                {
                    new()
                    {
                        PRODUCE_DATE = lotInfo.PRODUCE_DATE,
                        EXPIRE_DATE = lotInfo.EXPIRE_DATE,
                        RECEIPT_DATE = DateTime.Now
                    }
                });
                validation.SetRule(rule);
                validation.SetRelatedData(sku, skuRule);
                validation.Check();
            }

            return null;
        }

        /// <summary>
        /// Runs every validation that OutboundStrategyValidationBuilder returns for the given step,
        /// passing the picks, the optional strategy list and the shipping cache through to the
        /// builder; every path returns null, so failures surface only as exceptions from Check.
        /// </summary>
        public MessageInfo CheckOutboundStrategyShelfLife(string shippingOrderId, decimal lineId, List<shipping_pick_detail> picks, int step, List<OutboundStrategy> strategy = null, ShippingOrderRelatedData cacheShippingInfo = null)
        {
            var cachePicks = picks;
            // An empty order id or a line id of zero or less skips validation.
            if (string.IsNullOrEmpty(shippingOrderId) || lineId <= 0)
            {
                return null;
            }

            var otRule = GetValidationOtRuleDetail(shippingOrderId, lineId, step);

            if (otRule != null)
            {
                if (cacheShippingInfo == null)
                {
                    // Falls back to a container-resolved shipping cache when the caller supplies
                    // none.
                    cacheShippingInfo = unity.Resolve<ShippingOrderRelatedData>();
                }

                var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
                // First is used because a non-null rule means GetValidationOtRuleDetail found this
                // line; First throws if this cache instance holds no detail for the line id.
                var detail = cacheShippingInfo.GetDetails(new List<decimal> { lineId }).First();
                var sku = cacheOwnerInfo.GetSku(detail.SKU_OWNER_ID, detail.SKU_ID);
                var skuRule = cacheOwnerInfo.GetSkuRule(detail.SKU_OWNER_ID, detail.SKU_ID);

                var validations = OutboundStrategyValidationBuilder.Builder(step, unity, otRule, detail, cachePicks, cacheShippingInfo, null, strategy);

                foreach (var validation in validations)
                {
                    validation.Check();
                }
            }
            return null;
        }

        /// <summary>
        /// Runs only the buyout receiving check, with a history row that carries nothing but the
        /// owner and SKU ids, the owner id also serving as SKU owner; it always returns null, so
        /// failures surface only as exceptions.
        /// </summary>
        public MessageInfo CheckReceivingStrategyBuyout(string receiptId, string ownerId, string skuId)
        {
            var rule = GetValidationInRuleDetail(receiptId, ownerId, skuId);

            if (rule != null)
            {
                var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
                var sku = cacheOwnerInfo.GetSku(ownerId, skuId);
                var skuRule = cacheOwnerInfo.GetSkuRule(ownerId, skuId);

                ReceivingStrategyBuyout validation = new ReceivingStrategyBuyout(unity);
                validation.SetPromptOptions("Prompt");
                validation.SetHistory(new List<receipt_detail_history> {new receipt_detail_history() {OWNER_ID = ownerId, SKU_OWNER_ID = ownerId, SKU_ID = skuId } });
                validation.SetRule(rule);
                validation.SetRelatedData(sku, skuRule);
                validation.Check();
            }

            return null;
        }

        /// <summary>
        /// Requires a lot and returns one result per validation actually run. Example: strategies
        /// [A, B] with a rule found, where B's Check throws a BusinessException with message "x",
        /// gives A successful and B unsuccessful with message "x". With no rule, every requested
        /// strategy is reported successful, and a null strategy list then gives an empty list.
        /// </summary>
        public List<ReceivingStrategyResult> CheckReceivingStrategy(ReceivingSkuInfo skuInfo, List<ReceivingStrategy> strategys, string promptOptions)
        {
            if (skuInfo.LOT == null)
            {
                throw new BusinessException(C.R("WebApiService_000380"));
            }

            string receiptId = skuInfo.RECEIPT_ID;
            string ownerId = skuInfo.OWNER_ID;
            string skuId = skuInfo.SKU_ID;
            var lotInfo = skuInfo.LOT;

            List<ReceivingStrategyResult> resultList = new List<ReceivingStrategyResult>();

            var rule = GetValidationInRuleDetail(receiptId, ownerId, skuId);

            if (rule != null)
            {
                var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
                var sku = cacheOwnerInfo.GetSku(ownerId, skuId);
                var skuRule = cacheOwnerInfo.GetSkuRule(ownerId, skuId);

                receipt_detail_history history = new receipt_detail_history();
                // The object created on the previous line is replaced by the mapper's result; the
                // ids, the current time and the received quantity are then written over the mapped
                // fields.
                history = WmsAutoMapper.Mapper.Map<LotAttributeDTO, receipt_detail_history>(lotInfo);
                history.SKU_ID = skuId;
                history.OWNER_ID = ownerId;
                history.RECEIPT_ID = receiptId;
                history.RECEIPT_DATE = DateTime.Now;
                history.RECEIVED_QTY = skuInfo.RECEIVED_QTY;

                var histories = new List<receipt_detail_history> { history };

                List<ReceivingStrategyValidation> validations = ReceivingStrategyValidationBuilder.Builder(unity, rule, histories, true, sku, skuRule, promptOptions).ToList();
                // A null or empty strategy list keeps every validation the builder produced.
                if (strategys != null && strategys.Any())
                {
                    validations = validations.Where(it => strategys.Contains(it.Strategy)).ToList();
                }

                foreach (var validation in validations)
                {
                    ReceivingStrategyResult result = new ReceivingStrategyResult { ReceivingStrategy = validation.Strategy.ToString(), PromptOptions = promptOptions, Successful = true };
                    try
                    {
                        validation.Check();
                    }
                    catch (Exception ex)
                    {
                        // Only business failures become unsuccessful results; any other exception
                        // ends the whole loop and reaches the caller.
                        if (ex is BusinessException)
                        {
                            result.Message = ex.Message;
                            result.Successful = false;
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                    resultList.Add(result);
                }
            }
            else
            {
                // Without a rule there is nothing to check, so each requested strategy is recorded
                // as passed.
                strategys?.ForEach(strategy => resultList.Add(new ReceivingStrategyResult { ReceivingStrategy = strategy.ToString(), PromptOptions = promptOptions, Successful = true }));
            }

            return resultList;
        }

        /// <summary>
        /// Builds a rule detail per receipt id for one SKU, substituting a default detail where no
        /// rule applies; null or empty input, or ids that match no receipt at all, give an empty
        /// dictionary.
        /// </summary>
        public Dictionary<string, validation_in_rule_detail> GetValidationInRuleDetails(List<string> receiptIds, string skuId)
        {
            Dictionary<string, validation_in_rule_detail> validationInRuleDetailDic = new();

            if (receiptIds == null || receiptIds.Count == 0)
            {
                return validationInRuleDetailDic;
            }

            var baseQuery = unity.Resolve<CrudRepositoryBase>();
            //先查receipt
            var receiptList = baseQuery.GetByQuery<receipt>(n => receiptIds.Contains(n.RECEIPT_ID));
            if (receiptList.Count == 0)
            {
                return validationInRuleDetailDic;
            }
            // The results of these three queries are discarded.
            _ = baseQuery.GetByQuery<receipt_transport>(n => receiptIds.Contains(n.RECEIPT_ID));
            _ = baseQuery.GetByQuery<receipt_trade_partner>(n => receiptIds.Contains(n.RECEIPT_ID));
            _ = baseQuery.GetByQuery<receipt_udf>(n => receiptIds.Contains(n.RECEIPT_ID));

            // The owner of the first receipt found is used for every id in the list, including ids
            // that matched no receipt.
            string ownerId = receiptList.First().OWNER_ID;

            foreach (var receiptId in receiptIds)
            {
                var validationInRuleDetail = GetValidationInRuleDetail(receiptId, ownerId, skuId);
                if (validationInRuleDetail == null)
                {
                    // Default when no rule applies: overage validation rejected, no SKU summary,
                    // ASN not enabled.
                    validationInRuleDetail = new validation_in_rule_detail()
                    {
                        IS_OVERAGE_VALIDATION_REJECTED = "Y",
                        IS_SKU_SUMMARY = "N",
                        IS_ENABLE_ASN = "N",
                    };
                }
                // Dictionary.Add throws if the same receipt id appears twice in the input list.
                validationInRuleDetailDic.Add(receiptId, validationInRuleDetail);
            }

            return validationInRuleDetailDic;
        }

        /// <summary>
        /// Loads the order into the shipping cache, then needs an owner outbound rule id, a
        /// matching order line and rule details for the step; it merges order, partner, transport
        /// and udf data into one DTO and hands the step's details, the SKU and the line to
        /// ValidationOtOrderAndSkuFilter along with the order and SKU filters.
        /// </summary>
        public validation_ot_rule_detail GetValidationOtRuleDetail(string shippingOrderId, decimal lineId, int step)
        {
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var cacheShippingInfo = unity.Resolve<ShippingOrderRelatedData>();
            var outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();

            // Register must run before GetOrder, GetDetails and the other getters, which read the
            // registered order.
            cacheShippingInfo.Register(shippingOrderId);
            var cacheShipping = cacheShippingInfo.GetOrder();
            if (cacheShipping == null)
            {
                return null;
            }

            var owner = cacheOwnerInfo.GetOwner(cacheShipping.OWNER_ID);
            // Owners with no outbound rule id get no outbound validation.
            if (string.IsNullOrEmpty(owner.VALIDATION_OT_RULE_ID))
            {
                return null;
            }

            var detail = cacheShippingInfo.GetDetails(new List<decimal> { lineId }).FirstOrDefault();
            if (detail == null)
            {
                return null;
            }

            var parter = cacheShippingInfo.GetParter();
            var transport = cacheShippingInfo.GetTransport();
            var udf = cacheShippingInfo.GetUdf();

            ShippingOrderEditDTO shippingOrder = new ShippingOrderEditDTO();
            WmsAutoMapper.Mapper.Map(cacheShipping, shippingOrder);
            // Optional order parts are mapped onto the DTO only when present.
            if (parter != null)
            {
                WmsAutoMapper.Mapper.Map(parter, shippingOrder);
            }

            if (transport != null)
            {
                WmsAutoMapper.Mapper.Map(transport, shippingOrder);
            }

            if (udf != null)
            {
                WmsAutoMapper.Mapper.Map(udf, shippingOrder);
            }

            var sku = cacheOwnerInfo.GetSku(detail.SKU_OWNER_ID, detail.SKU_ID);
            var skuRule = cacheOwnerInfo.GetSkuRule(detail.SKU_OWNER_ID, detail.SKU_ID);

            var now = DateTime.Now;

            var details = cacheOwnerInfo.GetValidationOtRuleDetails(owner.VALIDATION_OT_RULE_ID);
            if (details == null || details.Count == 0)
            {
                return null;
            }

            var oFilters = cacheOwnerInfo.GetValidationOtRuleOFilters(owner.VALIDATION_OT_RULE_ID);
            var skuFilters = cacheOwnerInfo.GetValidationOtRuleSkuFilters(owner.VALIDATION_OT_RULE_ID);

            string execstep = null;

            // Maps the step to the suffix of the rule type, e.g. Pick selects details whose
            // VALIDATION_OT_TYPE_SC is "BeforePick"; any other step returns null.
            if (step == OrderOptionStep.Allocate)
            {
                execstep = "Allocate";
            }
            else if (step == OrderOptionStep.Pick)
            {
                execstep = "Pick";
            }
            else if (step == OrderOptionStep.Shipping)
            {
                execstep = "Shipping";
            }
            else if (step == OrderOptionStep.Review)
            {
                execstep = "Review";
            }
            else
            {
                return null;
            }

            return outboundCommonMethod.ValidationOtOrderAndSkuFilter(unity, details.Where(f => f.VALIDATION_OT_TYPE_SC == $"Before{execstep}").ToList(), shippingOrder, sku, detail, oFilters, skuFilters);
        }

        /// <summary>
        /// Takes the inbound rule id from the SKU rule, falling back to the owner's when the SKU
        /// rule has none; returns null if the SKU rule is missing, neither id is set or the rule
        /// has no details. Otherwise it builds SKU and receipt DTOs and lets
        /// ValidationInOrderAndSkuFilter choose the detail.
        /// </summary>
        public validation_in_rule_detail GetValidationInRuleDetail(string receiptId, string ownerId, string skuId)
        {
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var cacheReceiptInfo = unity.Resolve<CacheReceiptInfo>();
            var inboundFunction = unity.Resolve<InboundFunction>();

            var skuRule = cacheOwnerInfo.GetSkuRule(ownerId, skuId);
            if (skuRule == null)
            {
                return null;
            }

            string validationInRuleId = skuRule.VALIDATION_IN_RULE_ID;
            if (string.IsNullOrEmpty(validationInRuleId))
            {
                var owner = cacheOwnerInfo.GetOwner(ownerId);
                if (owner != null && !string.IsNullOrEmpty(owner.VALIDATION_IN_RULE_ID))
                {
                    validationInRuleId = owner.VALIDATION_IN_RULE_ID;
                }
            }

            if (string.IsNullOrEmpty(validationInRuleId))
            {
                return null;
            }

            var sku = cacheOwnerInfo.GetSku(ownerId, skuId);
            var skuLoc = cacheOwnerInfo.GetSkuLoc(ownerId, skuId);
            var skuUdf = cacheOwnerInfo.GetSkuUdf(ownerId, skuId);
            var skuBarcode = cacheOwnerInfo.GetSkuBarcode(ownerId, skuId);
            var skuAlias = cacheOwnerInfo.GetSkuAlias(ownerId, skuId);

            SkuEditDTO skuEditDTO = new SkuEditDTO();
            // Sku, rule, udf, barcode and alias are mapped one after another onto the same DTO.
            WmsAutoMapper.Mapper.Map(sku, skuEditDTO);
            WmsAutoMapper.Mapper.Map(skuRule, skuEditDTO);
            WmsAutoMapper.Mapper.Map(skuUdf, skuEditDTO);
            WmsAutoMapper.Mapper.Map(skuBarcode, skuEditDTO);
            WmsAutoMapper.Mapper.Map(skuAlias, skuEditDTO);

            //Receipt
            cacheReceiptInfo.Set(receiptId);
            var receipt = cacheReceiptInfo.Receipt;
            var receiptEditDTO = new ReceiptEditDTO();
            WmsAutoMapper.Mapper.Map(receipt, receiptEditDTO);

            //receiptCustomerInfo
            var receiptTransport = cacheReceiptInfo.ReceiptTransport;
            var receiptTradePartner = cacheReceiptInfo.ReceiptTradePartner;
            WmsAutoMapper.Mapper.Map(receiptTransport, receiptEditDTO);
            WmsAutoMapper.Mapper.Map(receiptTradePartner, receiptEditDTO);

            var receiptUdf = cacheReceiptInfo.ReceiptUdf;
            WmsAutoMapper.Mapper.Map(receiptUdf, receiptEditDTO);

            var detailList = cacheOwnerInfo.GetValidationRuleDetails(validationInRuleId);
            // A null or empty detail list gives null rather than a call to the filter.
            if (detailList != null && detailList.Count > 0)
            {
                return inboundFunction.ValidationInOrderAndSkuFilter(unity, detailList, receiptEditDTO, skuEditDTO, null, cacheOwnerInfo.GetValidationRuleOFilters(validationInRuleId), cacheOwnerInfo.GetValidationRuleSkuFilters(validationInRuleId));
            }
            return null;
        }

        /// <summary>
        /// Inside one ReadCommitted transaction: allows partial assembly, sets the matching lot
        /// attributes and the lot generator, creates assembly detail lines from the received data
        /// using the save lot attributes, executes the order for just those lines, runs the
        /// additional process and commits; any exception rolls back and is rethrown.
        /// </summary>
        public void ExeAssemblyOrder(string assemblyId, List<AssemblyOrderReceivedReqeustDTO> receiveds, LotAttributeEditDTO MatchlotAttr, LotAttributeEditDTO SavelotAttr)
        {
            var assemblyService = unity.Resolve<IAssemblyService>();
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    assemblyService.CanPartAssembly = true;
                    assemblyService.SetLotAttribute(MatchlotAttr);
                    assemblyService.SetGenerateLot(new FirstMainConponentAssemblyOrderToGenerateLot(unity, assemblyService));
                    var assemblyDetails = assemblyService.CreatedAssemblyDetail(assemblyId, receiveds, SavelotAttr);
                    // Only the line ids created by the call above are executed.
                    assemblyService.ExeAssemblyOrder(assemblyId, assemblyDetails.Select(n => n.LINE_ID).ToList());
                    // A null list passes null to the additional process; an empty list makes First
                    // throw, which rolls the transaction back.
                    additionalProcess?.Exceute(receiveds?.First().LPN_ID);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// When isMainConponent is set, the requests are replaced by one per component of the BOM
        /// for the first request's SKU, then the disassembly runs in a ReadCommitted transaction
        /// with the given device type; on failure the unit of work is reset and the transaction
        /// rolled back before the original exception is rethrown.
        /// </summary>
        public void ExeDisassemblyOrder(string disassemblyId, List<DisassemblyOrderReceivedReqeustDTO> receiveds, EnumOperationDeviceType deviceType = EnumOperationDeviceType.RF, bool isMainConponent = false)
        {
            if (isMainConponent)
            {
                var disassemblyRes = unity.Resolve<CrudRepositoryBase>().GetByID<disassembly_order>(disassemblyId);
                if (disassemblyRes == null)
                {
                    // A missing disassembly order stops the call before any transaction is opened.
                    throw new BusinessException($"拆装单{disassemblyId},数据不存在或已删除");
                }
                var ownerId = disassemblyRes.OWNER_ID;
                DisassemblyOrderReceivedReqeustDTO received = new DisassemblyOrderReceivedReqeustDTO();
                // Only the first received entry is used; any further entries are dropped when the
                // list is rebuilt.
                DTO.AutoMapper.Extend(received, receiveds.First());
                // BOM id is owner id and SKU id joined by an underscore, e.g. owner O1 and SKU S
                // give "O1_S".
                string bomId = $"{ownerId}_{received.SKU_ID}";

                var bomList = _bom_DetailCrud.GetByQuery(n => n.BOM_ID == bomId);
                if (!bomList.Any())
                {
                    throw new BusinessException($"拆装单{disassemblyId},bom数据不存在或已删除");
                }
                receiveds = new List<DisassemblyOrderReceivedReqeustDTO>();
                decimal disassemblyQty = received.DISASSEMBLY_QTY;
                foreach (var bom in bomList)
                {
                    DisassemblyOrderReceivedReqeustDTO temp = new DisassemblyOrderReceivedReqeustDTO();
                    DTO.AutoMapper.Extend(temp, received);
                    temp.SKU_ID = bom.COMPONENT_SKU_ID;
                    // Each component request copies the first request and swaps in the component
                    // SKU, with DISASSEMBLY_QTY taken from GetDecMultiply of the BOM quantity and
                    // the requested quantity.
                    temp.DISASSEMBLY_QTY = CommonMethod.GetDecMultiply(bom.BOM_QTY, disassemblyQty);
                    receiveds.Add(temp);
                }
            }

            var disassemblyService = unity.Resolve<IDisassemblyService>();
            DisassemblyOptions disassemblyOptions = new DisassemblyOptions();
            disassemblyOptions.DeviceType = deviceType;
            // The options carrying the device type are set on the service before it executes.
            disassemblyService.SetDissassemblyOptions(disassemblyOptions);
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    disassemblyService.ExeDisassemblyOrder(disassemblyId, receiveds);
                    additionalProcess?.Exceute(receiveds?.First().LPN_ID);//增加操作记录明细
                    trans.Commit();
                }
                catch (Exception)
                {
                    try
                    {
                        // The unit of work is reset before rolling back; an error during this
                        // cleanup is only logged, so the original exception is the one rethrown.
                        this._unitofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        ex1.LogError();//增加错误日志
                    }
                    // A bare throw rethrows the original exception with its stack trace intact.
                    throw;
                }
            }
        }
    }
}
