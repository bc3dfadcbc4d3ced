/*
 * Collects contract pricing data for outbound transfer orders and writes billing logs.
 * SetOtranOwnerContractRateChargesForMakeOrder resolves data in three stages: contract rate
 * charges for both parties, then price methods, then rate filters and details. Each stage fills a
 * dictionary supplied by the caller and reads its results back from that dictionary, so repeated
 * calls with the same dictionaries skip queries already made. GenerateBillingLog stamps a
 * clock-based transaction id onto a charge and starts a task that writes its log lines. The two
 * ObjectID helpers choose which party id on an outbound transfer to use, each by a fixed fallback
 * order.
 */
using SCM.WMS7.DTO;
using Dapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.BasicData.BillingCharge;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.BasicData.BillingCharge;
using SCM.WMS7.DTO.Query.DayOperation.DataCollect;
using SCM.WMS7.DTO.Query.DayOperation.StockOperation;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO.BasicData.Site;
using SCM.WMS7.Model.Models;
using System.Data;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    public partial class BillingService
    {
        /// <summary>
        ///判断取值缓存是否有值
        ///如果没有就去查询
        ///缓存策略：为防止被收费方和发起收费方为同一人 获取值需要区分
        /// </summary>
        /// <param name="cacheContractRateCharges">合同所有计费项缓存</param>
        /// <param name="cachePriceMethods">计价方式缓存</param>
        /// <param name="cacheRateFitlerAndDetails">合同 库存||操作 计费详内缓存</param>
        /// <param name="unity"></param>
        /// <param name="ownerId">发起计费方ID</param>
        /// <param name="toOwnerId">被收费方ID</param>
        /// <param name="repo"></param>
        /// <param name="bcParam"></param>
        /// <param name="ownerContractRateCharges">发起计费方合同计费项</param>
        /// <param name="toOwnerContractRateCharges">被收费方合同计费项</param>
        /// <param name="priceMethods"></param>
        /// <param name="filters"></param>
        /// <param name="rateDetails"></param>
        private void SetOtranOwnerContractRateChargesForMakeOrder(Dictionary<string, List<v_contract_rate_charge>> cacheContractRateCharges, Dictionary<string, billing_price_method> cachePriceMethods, Dictionary<string, object> cacheRateFitlerAndDetails, IWmsWorkContext unity, string ownerId, string toOwnerId, CrudRepositoryBase repo, BillingChargeParameters bcParam, out List<v_contract_rate_charge> ownerContractRateCharges, out List<v_contract_rate_charge> toOwnerContractRateCharges, out List<billing_price_method> priceMethods, out List<billing_rate_filter> filters, out List<billing_rate_detail> rateDetails)
        {
            // Both parties are queried with the same Inbound/Owner contract type and cached by
            // party id alone, so when ownerId equals toOwnerId the second lookup hits the entry
            // just added and both outputs are the same list instance.
            if (!cacheContractRateCharges.ContainsKey(ownerId))
            {
                //发起计费方计费项
                var rateObject = new RateContractType
                {
                    BusinessType = BillBusinessType.Inbound, //付款方的合同
                    TypeSC = BillObjectType.Owner,
                    ObjectId = ownerId
                };
                ownerContractRateCharges = this.GetRateByQueryString<InvOtransferEditDTO>(unity, rateObject, null, false, bcParam);
                if (ownerContractRateCharges.Count == 0)
                {
                    // The throw happens before the Add below, so a party with no charges is never
                    // cached and is queried again on the next call.
                    throw new BusinessException(C.R("BillingService_000069"));
                }
                cacheContractRateCharges.Add(ownerId, ownerContractRateCharges);
            }
            else
            {
                ownerContractRateCharges = cacheContractRateCharges[ownerId];
            }
            if (!cacheContractRateCharges.ContainsKey(toOwnerId))
            {
                //被收费方计费项
                var rateObject = new RateContractType
                {
                    BusinessType = BillBusinessType.Inbound, //付款方的合同
                    TypeSC = BillObjectType.Owner,
                    ObjectId = toOwnerId
                };
                toOwnerContractRateCharges = this.GetRateByQueryString<InvOtransferEditDTO>(unity, rateObject, null, false, bcParam);
                if (toOwnerContractRateCharges.Count == 0)
                {
                    throw new BusinessException(C.R("BillingService_000069"));
                }
                cacheContractRateCharges.Add(toOwnerId, toOwnerContractRateCharges);
            }
            else
            {
                toOwnerContractRateCharges = cacheContractRateCharges[toOwnerId];
            }

            //计价方式表 价格记录
            List<string> priceMethodIds = new List<string>();
            // priceMethodIds gathers every distinct id referenced by either party, while
            // newCachePriceMethodIds holds only ids missing from the cache and may repeat an id
            // that both parties reference.
            List<string> newCachePriceMethodIds = new List<string>();
            foreach (var oCharge in ownerContractRateCharges)
            {
                var priceMethodId = oCharge.PRICE_METHOD_ID;
                if (!cachePriceMethods.ContainsKey(priceMethodId))
                {
                    //没有才取值 缓存
                    newCachePriceMethodIds.Add(priceMethodId);
                }
                if (!priceMethodIds.Contains(priceMethodId))
                {
                    priceMethodIds.Add(priceMethodId);
                }
            }
            foreach (var oCharge in toOwnerContractRateCharges)
            {
                var priceMethodId = oCharge.PRICE_METHOD_ID;
                if (!cachePriceMethods.ContainsKey(priceMethodId))
                {
                    //没有才取值 缓存
                    newCachePriceMethodIds.Add(priceMethodId);
                }
                if (!priceMethodIds.Contains(priceMethodId))
                {
                    priceMethodIds.Add(priceMethodId);
                }
            }
            if (newCachePriceMethodIds.Count >0)
            {
                // Distinct is required because Dictionary.Add below throws on a repeated key.
                var newPriceMethodIds = newCachePriceMethodIds.Distinct().ToArray();
                // Only methods with RATE_CONSTRAINT_FIELD equal to "SKU_CLASS_ID" come back, so a
                // requested id outside that constraint gets null from FirstOrDefault and is cached
                // as null; it is then treated as already known and is not queried again.
                priceMethods = repo.GetByQuery<billing_price_method>(n => newPriceMethodIds.Contains(n.PRICE_METHOD_ID) && n.RATE_CONSTRAINT_FIELD == "SKU_CLASS_ID", true);
                foreach (var priceMethodId in newPriceMethodIds)
                {
                    var priceMethod = priceMethods.FirstOrDefault(q => q.PRICE_METHOD_ID == priceMethodId);
                    cachePriceMethods.Add(priceMethodId, priceMethod);  //没有才缓存
                }
            }
            
            // Rebuilds the output from the cache and skips null entries. Example: charges
            // reference A and B, only A has the SKU_CLASS_ID constraint, so the cache holds {A:
            // method, B: null} and priceMethods becomes [A].
            priceMethods = new List<billing_price_method>();
            foreach (var priceMethodId in priceMethodIds)
            {
                var priceMethod = cachePriceMethods[priceMethodId];
                if (priceMethod != null)
                {
                    priceMethods.Add(priceMethod);
                }
            }

            //该批收费物是否满足的计价方式的都过滤出来。
            priceMethodIds = priceMethods.Select(n => n.PRICE_METHOD_ID).ToList();
            // RemoveAll changes the lists held in cacheContractRateCharges, so later cache hits
            // for these parties return the already filtered lists. Continuing the example, charges
            // priced by B are removed here.
            ownerContractRateCharges.RemoveAll(n => !priceMethodIds.Contains(n.PRICE_METHOD_ID));
            toOwnerContractRateCharges.RemoveAll(n => !priceMethodIds.Contains(n.PRICE_METHOD_ID));

            //计价费定价
            var bDetailRepo = unity.Resolve<CrudRepository<billing_rate_detail>>();
            // The rate stage repeats the price-method pattern: rateIds lists every distinct id
            // still referenced after filtering, and newCacheRateIds lists only the ids not yet
            // cached.
            List<string> rateIds = new List<string>();
            List<string> newCacheRateIds = new List<string>();
            foreach (var oCharge in ownerContractRateCharges)
            {
                var rateId = oCharge.RATE_ID;
                if (!cacheRateFitlerAndDetails.ContainsKey(rateId))
                {
                    newCacheRateIds.Add(rateId);
                }
                if (!rateIds.Contains(rateId))
                {
                    rateIds.Add(rateId);
                }
            }
            foreach (var oCharge in toOwnerContractRateCharges)
            {
                var rateId = oCharge.RATE_ID;
                if (!cacheRateFitlerAndDetails.ContainsKey(rateId))
                {
                    newCacheRateIds.Add(rateId);
                }
                if (!rateIds.Contains(rateId))
                {
                    rateIds.Add(rateId);
                }
            }

            if (newCacheRateIds.Count > 0)
            {
                var newCacheRateIdArry = newCacheRateIds.Distinct().ToArray();
                //read rateDetails from bd
                rateDetails = GetRateDetails(bcParam, bDetailRepo, null, newCacheRateIdArry);
                // Details and filters are fetched once for the combined rate ids of both parties,
                // because the two parties' charges share the same rate definitions.
                filters = repo.GetByQuery<billing_rate_filter>(q => newCacheRateIdArry.Contains(q.RATE_ID), true);  //发起计费方 和 被收费方 两个合同计费项 取都一样的定价明细
                foreach (var rateId in newCacheRateIdArry)
                {
                    // Only the first detail and the first filter found for each RATE_ID are kept,
                    // and either may be null. The pair is stored as an anonymous object.
                    var rateDetail = rateDetails.FirstOrDefault(n => n.RATE_ID == rateId);
                    var billRateFilter = filters.FirstOrDefault(n => n.RATE_ID == rateId);
                    var rateFitlerAndDetail = new { RateDetail = rateDetail, Filter = billRateFilter };
                    cacheRateFitlerAndDetails.Add(rateId, rateFitlerAndDetail);
                }
            }

            rateDetails = new List<billing_rate_detail>();
            filters = new List<billing_rate_filter>();
            foreach (var rateId in rateIds)
            {
                // dynamic is used because the cached value is an anonymous type. Every id in
                // rateIds was either cached earlier or added just above, so this indexer lookup
                // finds a key.
                dynamic oRateFitlerAndDetail = cacheRateFitlerAndDetails[rateId];
                // Null parts are skipped, so rateDetails and filters can be shorter than rateIds.
                if (oRateFitlerAndDetail.RateDetail != null)
                {
                    rateDetails.Add(oRateFitlerAndDetail.RateDetail);
                }
                if (oRateFitlerAndDetail.Filter != null)
                {
                    filters.Add(oRateFitlerAndDetail.Filter);
                }
            }
        }

        #region 计费日志

        private string GenerateBillingLog(BillingCharge billCharge)
        {
            // The id is the local time to fractional seconds. It is written onto billCharge, so
            // the caller's charge carries the same id that keys the log entry.
            var transactionId = DateTime.Now.ToString("yyMMddHHmmssffffff");
            billCharge.TRANSACTION_ID = transactionId;
            List<string> logInfos = new List<string>();
            logInfos.Add(C.R("BillingService_000104"));
            logInfos.Add(C.R("BillingService_000105:") + billCharge.CONTRACT_ID);
            // Charge lines in the log are numbered from 1.
            var count = 1;
            foreach (var line in billCharge.BillingChargeLines)
            {
                logInfos.Add(C.R("BillingService_000106:") + (count++).ToString());
                logInfos.Add(C.R("BillingService_000003:") + line.RATE_ID + C.R(",BillingService_000108:")+ C.R(line.PRICE_METHOD_ID));
                logInfos.Add(C.R("BillingService_000107:") + line.BILLING_QTY);
                logInfos.Add(C.R("BillingService_000109:") + line.BILLING_PRICE);
                logInfos.Add(C.R("BillingService_000110:") + line.CHARGE);
            }
            // The summary line records the total charge and the number of charge lines.
            logInfos.Add(C.R("BillingService_000111:") + billCharge.TOTAL_CHARGE + C.R(",BillingService_000112") + billCharge.BillingChargeLines.Count + C.R("BillingService_000066."));
            Dictionary<string, List<string>> dicLogBusinessList = new Dictionary<string, List<string>>();
            dicLogBusinessList.Add(billCharge.TRANSACTION_ID, logInfos);
            // The task is started and not awaited here, so the transaction id is returned without
            // waiting for the log write to finish.
            new ScopedTask(() => this.LogBusiness(dicLogBusinessList)).Start();
            return transactionId;
        }
        #endregion

        /// <summary>
        /// 出库制令上做正向计费时必须用业主，显示的1000
        /// </summary>
        /// <param name="otransferModel"></param>
        /// <returns></returns>
        public string BuiltMarchRantChargeObjectID(InvOtransferEditDTO otransferModel)
        {
            //出库移仓需要依据业主ID去找合同计费 发起计费放是业主
            string objectID = "";
            // Fallback order: RATE_OBJECT_ID, then CHARGE_OBJECT_ID, then OWNER_ID when
            // BILLING_OWNER is "10", otherwise TO_OWNER_ID. Example: with both ids empty and
            // BILLING_OWNER "10", OWNER_ID is returned.
            if (!string.IsNullOrEmpty(otransferModel.RATE_OBJECT_ID))
            {
                objectID = otransferModel.RATE_OBJECT_ID;
            }
            else if (!string.IsNullOrEmpty(otransferModel.CHARGE_OBJECT_ID))
            {
                objectID = otransferModel.CHARGE_OBJECT_ID;
            }
            else if (!string.IsNullOrEmpty(otransferModel.BILLING_OWNER) && otransferModel.BILLING_OWNER == "10")
            {
                objectID = otransferModel.OWNER_ID;//业主
            }
            else
            {
                //应该给业主
                objectID = otransferModel.TO_OWNER_ID;
            }
            // If every tested field is empty and BILLING_OWNER is not "10", the result is whatever
            // TO_OWNER_ID holds, including null or empty.
            return objectID;
        }

        /// <summary>
        /// 生成计费时 找定价时 发起计费方ID
        /// 出库制令上做反向计费使用 默认是业主 可显示为1000
        /// </summary>
        /// <param name="otransferModel"></param>
        /// <returns></returns>
        public string BuiltBillingChargeObjectID(InvOtransferEditDTO otransferModel)
        {
            string objectID = "";
            // Same order as BuiltMarchRantChargeObjectID but without the RATE_OBJECT_ID step, so a
            // set RATE_OBJECT_ID has no effect here.
            if (!string.IsNullOrEmpty(otransferModel.CHARGE_OBJECT_ID))
            {
                objectID = otransferModel.CHARGE_OBJECT_ID;
            }
            else if (!string.IsNullOrEmpty(otransferModel.BILLING_OWNER) && otransferModel.BILLING_OWNER == "10")
            {
                objectID = otransferModel.OWNER_ID;//业主
            }
            else
            {
                //应该给业主
                objectID = otransferModel.TO_OWNER_ID;
            }
            // Returns TO_OWNER_ID unchanged when no earlier branch matches, even if it is null or
            // empty.
            return objectID;
        }
    }
}
