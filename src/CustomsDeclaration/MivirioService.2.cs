/*
 * Prices caller-supplied charge lines against contract rates and saves them as value-added-service
 * charges. Each public entry point takes a named lock on an operation/order pair and holds back
 * commits on the unit of work. For every detail it then narrows the contract rates by the detail's
 * charge-item key/value pairs, requires exactly one rate and a usable price level, and prices that
 * rate through the billing service. The order overload builds a receipt or shipping DTO from
 * caches and then flags the order's UDF10 column. SaveAdditionDetailsVasCharge instead appends
 * details to an existing vas_charge record. Everything is committed once at the end, and the lock
 * is disposed in finally.
 */
using System.Collections.Generic;
using AutoMapper;
using SCM.WMS7.Service.IService;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.EFEx;
using Dapper.Contrib.Extensions;
using System.Linq;
using SCM.WMS7.DTO.Api.Mivirio;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Basedata;
using C = Quantum.FrameWorkCore.WebUI.C;
using SCM.WMS7.Service.Common;
using IdServer4.Helper;
using SCM.WMS7.DTO.Mivirio;
using Quantum.FrameWorkCore.IdService;
using SCM.WMS7.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using Quantum.Common;
using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Threading;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.NetCore.Helpers;
using SCM.Contract.Common.ExceptionExtend;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Billing;
using CHARGE_DETAIL = SCM.WMS7.DTO.Api.Mivirio.CHARGE_DETAIL;
using DETAIL = SCM.WMS7.DTO.Api.Mivirio.DETAIL;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MivirioService : BaseService, IMivirioService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        /// <summary>
        /// 计费接口生成附加费用
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="ownerId">货主Id</param>
        /// <param name="orderId">订单Id</param>
        /// <param name="details">费用明细</param>
        /// <param name="billingBusinessTypeSc">计费业务类型</param>
        /// <param name="operation">计费点</param>
        /// <param name="TDto">业务主单信息</param>
        /// <param name="additionUpdate">附件修改－如修改入库单的标识字段等</param>
        public void SaveVasCharge<T>(string ownerId, string orderId, List<CHARGE_DETAIL> details, string billingBusinessTypeSc, string operation, T TDto, Action<string> additionUpdate)
        {
            // Both services are resolved from the container on every call rather than held as
            // fields.
            var billingService = _unity.Resolve<BillingService>();
            var vasChargeService= _unity.Resolve<VasChargeService>();
            
            // Declared outside the try so finally can reach it; it stays null if
            // GetQuantumLockManager throws, hence the null-conditional dispose.
            FunctionStatusProxyService.QuantumLockManagerProxy quantumlock = null;
            try
            {
                // The lock is keyed by operation name plus order id, and the warehouse id is set
                // on it before Lock is called.
                quantumlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation, orderId);
                quantumlock.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumlock.Lock();

                // One parameter object is shared by every detail and passed to both the rate query
                // and the price calculation, so anything those calls leave in it carries over to
                // later details.
                BillingChargeParameters queryParameter= new BillingChargeParameters();
                // Business type, owner and the fixed "Owner" contract type are set once; charge
                // type and price method are overwritten for each detail inside the loop.
                RateContractType rateContractType = new RateContractType();
                rateContractType.BusinessType = billingBusinessTypeSc;
                rateContractType.ObjectId = ownerId;
                rateContractType.TypeSC = "Owner";
                
                // Commits stay suppressed from here until ResetCommit, so every saved charge and
                // the UDF update land in one commit; an exception in any detail skips straight to
                // finally without committing.
                _unitofWorkWrap.ProhibitCommit();
         
                // An empty list saves no charges, but additionUpdate still runs and the commit
                // still happens.
                foreach (var item in details)
                {
                    rateContractType.ChargeType = item.CHARGE_TYPE_SC;
                    rateContractType.PriceMethodId = item.PRICE_METHOD_ID;
                    var contractRateCharges = new List<v_contract_rate_charge>();
                    // The order DTO of type T is handed to the rate query along with the current
                    // charge type and price method.
                    contractRateCharges = billingService.GetRateByQueryString<T>(_unity, rateContractType, TDto, false, queryParameter);
                    // Filtering must come before the check: when charge items are given, only
                    // rates whose BR_UDF pairs match them exactly survive, and the check then
                    // demands exactly one.
                    contractRateCharges =   FilterContractRateCharges(contractRateCharges, item.CHARGE_ITEMS);
                    CheckContractRateCharges(contractRateCharges, item.CHARGE_TYPE_SC);
                    
                    // First is safe here because CheckContractRateCharges has already thrown for
                    // an empty or multi-row list.
                    var rateItem = contractRateCharges.First();
                    var ratePrices = _repo.GetByQuery<billing_rate_detail>(p => p.RATE_ID == rateItem.RATE_ID);
                    // Picks the price level from the rate's detail rows for the charged quantity;
                    // a null level makes CheckRatePriceExists throw.
                    var levelItem = billingService.GetUsedRateLevel(ratePrices, item.CHARGE_QTY, rateItem.IS_CONTAIN_BREAK);
                    CheckRatePriceExists(levelItem, rateItem.RATE_ID, item.CHARGE_TYPE_SC);
                    
                    PriceMethodPara priceMethodPara = new PriceMethodPara()
                    {
                        TypeSC = rateItem.CONTRACT_TYPE_SC,
                        ObjectId = rateItem.CHARGE_OBJECT_ID,
                        AmountQty = item.CHARGE_QTY
                    };
                    // Only the single matched rate is priced, with empty lists for the other list
                    // arguments.
                    var billingCharge =  billingService.CalculationOfBillCharge(_unity, new List<string>(), new List<v_contract_rate_charge>() { rateItem }, new List<string>(), priceMethodPara, queryParameter, _whModel); 

                    // Each detail gets its own header DTO, so one call can create several vas
                    // charge records for the same order.
                    var editDTO = new VasChargeEditDTO()
                    {
                        CONTRACT_TYPE_SC =  "Owner",
                        CHARGE_OBJECT_ID  = ownerId,
                        CHARGE_OBJECT_NAME = rateItem.CHARGE_OBJECT_NAME,
                        RECEIVABLE_TYPE_SC = rateItem.RECEIVABLE_TYPE_SC,
                        CURRENCY_SC = rateItem.CURRENCY_SC,
                        BILLING_BUSINESS_TYPE_SC = rateItem.BILLING_BUSINESS_TYPE_SC,
                        CHARGE_ORDER_ID = orderId,
                    }; 
                    // Writes the charge items onto the header's VAS_CHARGE_UDF1, UDF2 and
                    // following fields as "key:value" strings.
                    RecordChargeItems(editDTO, item.CHARGE_ITEMS, "VAS_CHARGE_UDF");
                  
                    editDTO.DetailList = new List<VasChargeDetailEditDTO>();
                    var detailEditDTO = new VasChargeDetailEditDTO()
                    {
                        CHARGE_TYPE_SC = item.CHARGE_TYPE_SC,
                    };
                    // BillingChargeLines may be null or empty, leaving UNIT_PRICE and
                    // VAS_CHARGE_UDF11 null.
                    var billingChargeLine = billingCharge.BillingChargeLines?.FirstOrDefault();
                    detailEditDTO.CHARGE_QTY = item.CHARGE_QTY;
                    detailEditDTO.UNIT_PRICE = billingChargeLine?.BILLING_PRICE;
                    // The total is unit price times charged quantity, for example 2.5 × 4 = 10.
                    // The engine's own TOTAL_CHARGE is kept separately in VAS_CHARGE_UDF12.
                    detailEditDTO.TOTAL_AMOUNT = CommonMethod.GetDecMultiply(detailEditDTO.UNIT_PRICE,
                        detailEditDTO.CHARGE_QTY);
                    detailEditDTO.VAS_CHARGE_UDF11 = billingChargeLine?.BILLING_QTY.ToString();
                    detailEditDTO.VAS_CHARGE_UDF12 = billingCharge.TOTAL_CHARGE.ToString();
                    detailEditDTO.IS_BYRATE = "Y";
                    detailEditDTO.IS_TAX_INCLUDED = rateItem.IS_TAX_INCLUDED;
                    detailEditDTO.TAX_RATE = rateItem.TAX_RATE;
                    detailEditDTO.RATE_ID = rateItem.RATE_ID;
                    detailEditDTO.RATE_NAME = rateItem.RATE_NAME;
                    editDTO.DetailList.Add(detailEditDTO);

                    // Reset on every iteration so this save never commits on its own and stays
                    // inside the suppressed unit of work.
                    vasChargeService.SetIsCommit(false);
                    vasChargeService.SaveVasCharge(new List<VasChargeEditDTO>() { editDTO }, false);
                }
                
                // The order flag update runs after all charges and before the commit, so it is
                // written together with them.
                if (additionUpdate != null)
                {
                    additionUpdate.Invoke(orderId);
                }
                // The prohibition is lifted first so that the following Commit writes all pending
                // changes.
                _unitofWorkWrap.ResetCommit();
                _unitofWorkWrap.Commit();
            }
            finally
            {
                // Runs on success and on exceptions, releasing the lock when one was obtained.
                quantumlock?.Dispose();
            }
            
        }

        /// <summary>
        /// 计费接口生成附加费用 ,增加缓存
        /// </summary>
        /// <param name="ownerId">货主Id</param>
        /// <param name="orderId">订单Id</param>
        /// <param name="details">费用明细</param>
        /// <param name="billingBusinessTypeSc">计费业务类型</param>
        public void SaveVasCharge(string ownerId, string orderId, List<CHARGE_DETAIL> details, string billingBusinessTypeSc)
        {

            string operation = "BillingReceiptCharge";
            // Only "Inbound" and "Outbound" do any work; any other business type sets operation
            // and returns without saving anything.
            switch (billingBusinessTypeSc)
            {
               case "Inbound":
                {
                  operation = "BillingReceiptCharge";
                    
                  // The receipt cache is filled and the order registered before BuildDTO, and the
                  // built DTO becomes the T passed to the rate query.
                  cacheReceiptRelatedData.Fill(new List<string>() { orderId });
                  cacheReceiptRelatedData.Register(orderId);
                  var receiptEditDTO = cacheReceiptRelatedData.BuildDTO();
                  // UpdateReceiptUdf is the follow-up that marks the receipt once its charges are
                  // saved.
                  SaveVasCharge(ownerId, orderId, details, billingBusinessTypeSc, operation, receiptEditDTO, UpdateReceiptUdf);
                    
                }
               break;
               case "Outbound":
               {
                   // Outbound uses a different lock name, so receipt and shipping charge runs do
                   // not share a lock for the same id.
                   operation = "BillingShippingCharge";
                   
                   // Same fill, register, build order as the inbound branch, using the
                   // shipping-order cache.
                   cacheShippingOrderRelatedData.Fill(new List<string>() { orderId });
                    cacheShippingOrderRelatedData.Register(orderId);
                    var sodto = cacheShippingOrderRelatedData.BuildOrderDTO();
                   SaveVasCharge(ownerId, orderId, details, billingBusinessTypeSc, operation, sodto, UpdateShippingOrderUdf);
               }
               break;
               default:
               {
                   operation = "BillingReceiptCharge";
                   
               }
               break;
            }
        }
        
        /// <summary>
        /// Sets R_UDF10 to "Y" on the receipt's UDF row; it is called inside the caller's
        /// suppressed commit.
        /// </summary>
        private void UpdateReceiptUdf(string orderId)
        {
            var receiptUdf = _repo.Get<receipt_udf>(p => p.RECEIPT_ID == orderId);
            receiptUdf.R_UDF10 = "Y";
            _repo.Update(receiptUdf);
        }

        /// <summary>
        /// Shipping counterpart of UpdateReceiptUdf, setting SO_UDF10 to "Y".
        /// </summary>
        private void UpdateShippingOrderUdf(string orderId)
        {
            var soUdf = _repo.Get<shipping_udf>(p => p.SHIPPING_ORDER_ID == orderId);
            soUdf.SO_UDF10 = "Y";
            _repo.Update(soUdf);
        }

        /// <summary>
        /// Maps the i-th dictionary entry, in enumeration order, to the property named prefix +
        /// (i+1). For example {"Size":"L","Color":"Red"} gives UDF1 = "Size:L" and UDF2 =
        /// "Color:Red".
        /// </summary>
        private void RecordChargeItems<T>(T TDto, Dictionary<string, string> chargeItems, string prefix)
        {
            if(chargeItems==null || !chargeItems.Any())
            {
                return;
            }
            
            for (int i = 0; i < chargeItems.Count; i++)
            {
                var porpertyInfo = Quantum.FrameWorkCore.Reflection.ReflectionTool.GetPropertyInfoFromCache(TDto.GetType(), string.Format("{0}{1}", prefix, i + 1));
                // Entries with no matching property on the target type are skipped without error.
                if (porpertyInfo != null)
                {
                    var kv = chargeItems.ElementAt(i);
                    porpertyInfo.SetValue(TDto, kv.Key + ":" + kv.Value);
                }
            }
        }

        /// <summary>
        /// No rates raises the "not matched" error and two or more raise the "multiple matches"
        /// error, both as BusinessException.
        /// </summary>
        private void CheckContractRateCharges(List<v_contract_rate_charge> charges, string chargeTypeSc)
        {
            if (charges == null || !charges.Any())
            {
                throw new BusinessException(C.R("费用类型" + chargeTypeSc + "未匹配到符合提交的合同费率信息,请检查!"));
            }
            if (charges.Count > 1)
            {
                throw new BusinessException(C.R("费用类型" + chargeTypeSc + "匹配到多条合同费率信息,请检查!"));
            }
        }
        
        private void CheckRatePriceExists(billing_rate_detail ratePrice, string rateId, string chargeTypeSc)
        {
            if (ratePrice == null)
            {
                throw new BusinessException(C.R("费用类型" + chargeTypeSc + "费率" + rateId + "未匹配到符合条件的费率明细,请检查!"));
            }
        }
        
        /// <summary>
        /// 根据扩展值字段匹配的合同费率明细
        /// </summary>
        /// <param name="contractRateCharges"></param>
        /// <param name="chargeItems"></param>
        /// <returns></returns>
        private List<v_contract_rate_charge> FilterContractRateCharges(List<v_contract_rate_charge> contractRateCharges, Dictionary<string, string> chargeItems)
        {
            // Empty or null input is returned unchanged; with no charge items nothing is filtered,
            // so every rate reaches the single-match check.
            if (contractRateCharges == null || !contractRateCharges.Any())
            {
                return contractRateCharges;
            }
            if (chargeItems == null || !chargeItems.Any())
            {
                return contractRateCharges;
            }

            List<v_contract_rate_charge> resultlist = new List<v_contract_rate_charge>();
            foreach (var item in contractRateCharges)
            {
                var rateItems = GetRateItems(item);
                // When charge items are given, a rate with no parsable BR_UDF pairs is always
                // dropped.
                if (rateItems != null && rateItems.Any())
                {
                    // The match must be exact: rate {"Size":"L"} against items
                    // {"Size":"L","Color":"Red"} is excluded because the key sets differ.
                    if (DictionaryEquals(rateItems, chargeItems))
                    {
                        resultlist.Add(item);
                    }
                }
            }
            return resultlist;
        }

        private bool DictionaryEquals(Dictionary<string, string> dic1, Dictionary<string, string> dic2)
        {
           // Builds the keys present in only one of the two dictionaries; any such key means the
           // key sets differ.
           var dif = dic2.Where(x => !dic1.ContainsKey(x.Key)).Union(dic1.Where(x => !dic2.ContainsKey(x.Key))).ToDictionary(x => x.Key, x => x.Value);
            if (dif.Count != 0)
            {
                return false;
            }
            // With equal key sets, values are compared with string ==, which is ordinal and
            // case-sensitive.
            foreach (var kvp in dic1)
            {
                if (!dic2.ContainsKey(kvp.Key))
                    return false;
                if (dic2[kvp.Key] != kvp.Value)
                    return false;
            }
            return true;
        }


        private Dictionary<string,string> GetRateItems(v_contract_rate_charge item)
        {
            // Reads the five rate UDF fields BR_UDF1 to BR_UDF5, each expected to hold a
            // "key:value" string.
            var udfs = CommonMethod.GetFieldValues(item, "BR_UDF1", "BR_UDF2", "BR_UDF3", "BR_UDF4", "BR_UDF5");
            if (udfs == null || !udfs.Any())
            {
                return new Dictionary<string, string>();
            }

            var chargeItems = new Dictionary<string, string>();
            foreach (string udf in udfs)
            {
                // Empty parts are dropped, so "Size:L" gives Size→L, "Size:" gives one part and is
                // ignored, and "a:b:c" keeps a→b. A repeated key keeps its first value.
                var bits = udf.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (bits.Count() >= 2 && !chargeItems.ContainsKey(bits[0]))
                {
                    chargeItems.Add(bits[0], bits[1]);
                }
            }
            return chargeItems;
        }
        
        /// <summary>
        /// 记录附加费用明细-计费
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="details"></param>
        public void SaveAdditionDetailsVasCharge(string orderId, List<CHARGE_DETAIL> details)
        {
            var billingService = _unity.Resolve<BillingService>();
            var vasChargeService= _unity.Resolve<VasChargeService>();
            
            FunctionStatusProxyService.QuantumLockManagerProxy quantumlock = null;
            try
            {
                // The lock name is fixed here, and orderId is the id of an existing vas_charge
                // record.
                quantumlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("BillingVasOrderCharge", orderId);
                quantumlock.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumlock.Lock();
                
                // The record is loaded first because it supplies the rate context below.
                var model = _repo.GetByID<vas_charge>(orderId);
                
                CheckVasChargeExists(model);
                
                BillingChargeParameters queryParameter= new BillingChargeParameters();
                RateContractType rateContractType = new RateContractType();
                // Business type, charge object and contract type come from the stored record
                // rather than from parameters.
                rateContractType.BusinessType = model.BILLING_BUSINESS_TYPE_SC;
                rateContractType.ObjectId = model.CHARGE_OBJECT_ID;
                rateContractType.TypeSC = model.CONTRACT_TYPE_SC;
                
                _unitofWorkWrap.ProhibitCommit();
         
                var detailEditDtos = new List<VasChargeDetailEditDTO>();
                    
                // The service is initialised with the loaded record and told not to commit before
                // any details are built.
                vasChargeService.Init(model);
                vasChargeService.SetIsCommit(false);
                foreach (var item in details)
                {
                    rateContractType.ChargeType = item.CHARGE_TYPE_SC;
                    rateContractType.PriceMethodId = item.PRICE_METHOD_ID;
                    var contractRateCharges = new List<v_contract_rate_charge>();
                    // No order DTO is available in this path, so null is passed as the DTO
                    // argument.
                    contractRateCharges = billingService.GetRateByQueryString<VasChargeEditDTO>(_unity, rateContractType, null, false, queryParameter);
                    contractRateCharges =   FilterContractRateCharges(contractRateCharges, item.CHARGE_ITEMS);
                    CheckContractRateCharges(contractRateCharges, item.CHARGE_TYPE_SC);
                    
                    var rateItem = contractRateCharges.First();
                    var ratePrices = _repo.GetByQuery<billing_rate_detail>(p => p.RATE_ID == rateItem.RATE_ID);
                    var levelItem = billingService.GetUsedRateLevel(ratePrices, item.CHARGE_QTY, rateItem.IS_CONTAIN_BREAK);
                    CheckRatePriceExists(levelItem, rateItem.RATE_ID, item.CHARGE_TYPE_SC);
                    
                    PriceMethodPara priceMethodPara = new PriceMethodPara()
                    {
                        TypeSC = rateItem.CONTRACT_TYPE_SC,
                        ObjectId = rateItem.CHARGE_OBJECT_ID,
                        AmountQty = item.CHARGE_QTY
                    };
                    var billingCharge =  billingService.CalculationOfBillCharge(_unity, new List<string>(), new List<v_contract_rate_charge>() { rateItem }, new List<string>(), priceMethodPara, queryParameter, _whModel); 

                    var billingChargeLine = billingCharge.BillingChargeLines?.FirstOrDefault();
                    VasChargeDetailEditDTO detailEditDTO = new VasChargeDetailEditDTO()
                    {
                        CHARGE_TYPE_SC = item.CHARGE_TYPE_SC,
                        CHARGE_QTY = item.CHARGE_QTY,
                        UNIT_PRICE = billingChargeLine?.BILLING_PRICE,
                        TOTAL_AMOUNT = CommonMethod.GetDecMultiply(billingChargeLine?.BILLING_PRICE, item.CHARGE_QTY),
                        VAS_CHARGE_UDF11 = billingChargeLine?.BILLING_QTY.ToString(),
                        VAS_CHARGE_UDF12 = billingCharge.TOTAL_CHARGE.ToString(),
                        IS_BYRATE = "Y",
                        IS_TAX_INCLUDED = rateItem.IS_TAX_INCLUDED,
                        TAX_RATE = rateItem.TAX_RATE,
                        RATE_ID  = rateItem.RATE_ID,
                        RATE_NAME = rateItem.RATE_NAME
                    }; 
                    // Here the charge items go onto each detail's UDF fields, not onto a header.
                    RecordChargeItems(detailEditDTO, item.CHARGE_ITEMS, "VAS_CHARGE_UDF");
                    detailEditDtos.Add(detailEditDTO);
                }

                // All priced details are saved in a single call after the loop, so a failure on
                // any detail saves none of them.
                vasChargeService.SaveVasChargeDetails(detailEditDtos);

                _unitofWorkWrap.ResetCommit();
                // Commits the details as one unit once the prohibition has been lifted.
                _unitofWorkWrap.Commit();
            }
            finally
            {
                quantumlock?.Dispose();
            }
            
        }
        
    }
}
