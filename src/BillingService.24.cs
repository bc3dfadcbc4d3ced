/*
 * Computes the charge for a transfer order (inv_otransfer) from its detail lines and, when bcParam
 * asks for it, saves the charge as a receivable or payable voucher. A rate named in OTR_UDF7 takes
 * precedence; each detail's OTRD_UDF8 then supplies either one price, which is multiplied by the
 * transfer quantity, or comma-separated quantity-price pairs. Otherwise each detail's SKU class is
 * priced under the rates of both the OWNER_ID side and the TO_OWNER_ID side, after transport-mode
 * and filter narrowing, and only the positive price difference is charged. Both paths build
 * BillingChargeLine rows under one BillingCharge header taken from the first rate resolved, and
 * the results are written back into bcParam and strResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Enum;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.Framework;

using Dapper;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {  
        /// <summary>
        /// 费用联动计算
        /// </summary>
        /// <param name="editDTO"></param>
        /// <param name="bcParam">计费参数(筛选过滤计价符合条件的记录)</param>
        /// <returns></returns>
        public BillingCharge CalculationBillCharge(IWmsWorkContext unity, inv_otransfer editDTO, BillingChargeParameters bcParam, StringBuilder strResult, CrudRepositoryBase repo, PriceMethodPara para, List<inv_otransfer_detail> details, WHConfigQueryDTO whconfig)
        {
            // An empty detail list skips all pricing and falls to the final else, which throws
            // with the transfer's OTRANSFER_ID.
            if (details.Count > 0)
            {
                // When the caller passes null, a local parameter object is created, so the
                // PaymentMode, totals and bCharge written below are not visible to that caller.
                if (bcParam == null)
                {
                    bcParam = new BillingChargeParameters();
                }
                try
                {
                    // ownerRate fills the charge header at the end. In the rule-based branch it is
                    // set once, from the first detail, and kept for every later detail.
                    v_contract_rate_charge ownerRate = null;

                    //费用列
                    List<BillingChargeLine> billingLine = new List<BillingChargeLine>();
                    if (!string.IsNullOrEmpty(editDTO.OTR_UDF7))//如果条单指定计价规则，此计价优先
                    {
                        // OTR_UDF7 is matched against RATE_ID, and an unknown id aborts the whole
                        // calculation.
                        ownerRate = repo.Get<v_contract_rate_charge>(n => n.RATE_ID == editDTO.OTR_UDF7);
                        if (ownerRate == null)
                        {
                            throw new BusinessException(C.R("BillingService_000090") + editDTO.OTR_UDF7);
                        }
                        // The rate's price method must be one constrained on SKU_CLASS_ID. Its
                        // VALUE_TABLE, VALUE_FIELD and name are copied onto every line built in
                        // this branch.
                        billing_price_method priceMethod = repo.Get<billing_price_method>(n => n.PRICE_METHOD_ID == ownerRate.PRICE_METHOD_ID && n.RATE_CONSTRAINT_FIELD == "SKU_CLASS_ID");
                        if (priceMethod == null)
                        {
                            throw new BusinessException(C.R("BillingService_000091") + ownerRate.PRICE_METHOD_ID);
                        }
                        foreach (inv_otransfer_detail detail in details)
                        {
                            decimal MinRange = 0;
                            decimal MaxRange = 0;
                            // Every detail needs OTRD_UDF8 in this branch, because that field is
                            // the only source of the price.
                            if (string.IsNullOrEmpty(detail.OTRD_UDF8))
                            {
                                throw new BusinessException(C.R("BillingService_000092:") + detail.LINE_ID + C.R("BillingService_000093"));
                            }
                            // A hyphen selects the pair format, for example "2-10,3-5". The value
                            // is split on commas, then each entry is split on the hyphen, and each
                            // entry becomes its own line.
                            if (detail.OTRD_UDF8.IndexOf("-") > -1)//存在多价格
                            {
                                string[] lineprices = detail.OTRD_UDF8.Split(',');//多价格
                                foreach (string strline in lineprices)
                                {
                                    string[] prices = strline.Split('-');//价格区间
                                    // Each entry must have exactly two parsable parts. The first
                                    // part becomes the billing quantity and the second the price,
                                    // so "2-10" gives quantity 2, price 10 and a charge of 20
                                    // before rounding to UserSetting.PriceDigits. OTRANSFER_QTY is
                                    // not used in this format.
                                    if (prices.Length != 2 || !decimal.TryParse(prices[0], out MinRange) || !decimal.TryParse(prices[1], out MaxRange))
                                    {
                                        throw new BusinessException(C.R("BillingService_000092:") + detail.LINE_ID + C.R("BillingService_000094:") + detail.OTRD_UDF8);
                                    }
                                    BillingChargeLine billline = new BillingChargeLine
                                    {
                                        IS_SYS = "Y",
                                        BILLING_PRICE = MaxRange,
                                        BILLING_QTY = MinRange,
                                        CHARGE = (MaxRange * MinRange).ConverDecimalByUserSetting(UserSetting.PriceDigits),
                                        BILLING_TABLE = priceMethod.VALUE_TABLE,
                                        BILLING_FIELD = priceMethod.VALUE_FIELD,
                                        PRICE_METHOD_NAME = priceMethod.PRICE_METHOD_NAME
                                    };
                                    // ownerRate is mapped onto the line after the initializer
                                    // runs, so any property set by the mapping replaces the value
                                    // given above.
                                    WmsAutoMapper.Mapper.Map(ownerRate, billline);
                                    billingLine.Add(billline);
                                }
                            }
                            else
                            {
                                // Without a hyphen, OTRD_UDF8 is one price applied to the transfer
                                // quantity. Price 4.5 with OTRANSFER_QTY 10 gives a charge of 45,
                                // and a null quantity counts as 0, which gives a charge of 0.
                                if (!decimal.TryParse(detail.OTRD_UDF8, out MaxRange))
                                {
                                    throw new BusinessException(C.R("BillingService_000092:") + detail.LINE_ID + C.R("BillingService_000095:") + detail.OTRD_UDF8);
                                }
                                decimal BILLING_QTY = detail.OTRANSFER_QTY ?? 0;
                                BillingChargeLine billline = new BillingChargeLine
                                {
                                    IS_SYS = "Y",
                                    BILLING_PRICE = MaxRange,
                                    BILLING_QTY = BILLING_QTY,
                                    CHARGE = (MaxRange * BILLING_QTY).ConverDecimalByUserSetting(UserSetting.PriceDigits),
                                    BILLING_TABLE = priceMethod.VALUE_TABLE,
                                    BILLING_FIELD = priceMethod.VALUE_FIELD,
                                    PRICE_METHOD_NAME = priceMethod.PRICE_METHOD_NAME
                                };
                                WmsAutoMapper.Mapper.Map(ownerRate, billline);
                                billingLine.Add(billline);
                            }

                        }
                    }
                    else
                    {
                        // These caches are handed to SetOtranOwnerContractRateChargesForMakeOrder
                        // on every detail and stay alive across the whole loop rather than being
                        // rebuilt per detail.
                        Dictionary<string, List<v_contract_rate_charge>> rateCacheDic = new Dictionary<string, List<v_contract_rate_charge>>(); // 缓存计价规则信息
                        Dictionary<string, object> rateConditionDataCache = new Dictionary<string, object>();//缓存条件
                        Dictionary<string, billing_price_method> rateValueCache = new Dictionary<string, billing_price_method>();//缓存赋值内容
                        // receiptParam only carries the current detail's transport mode for the
                        // filtering steps below.
                        ReceiptEditDTO receiptParam = new ReceiptEditDTO();
                        billing_price_method otranOwnerValueTable = null; //计价分组
                        List<v_contract_rate_charge> otranOwnerRates = null; //发出方应收计价
                        List<v_contract_rate_charge> otranToOwnerRates = null; //接收方应付计价

                        List<billing_price_method> priceMethods = null;
                        List<billing_rate_filter> rateFilters = null;
                        List<billing_rate_detail> skuClassPriceMethods = null;

                        v_contract_rate_charge otranToOwnerRate = null;
                        v_contract_rate_charge rate = null;

                        #region 缓存SKU对应的类别
                        // SKUs for all details are loaded in one query under the SKU owner. That
                        // owner is SKU_OWNER_ID when it is set, and otherwise it is derived from
                        // OWNER_ID through ConvertSkuOwner.
                        string[] skuIds = (from n in details
                                           select n.SKU_ID).Distinct().ToArray();
                        string skuOwnerId = !string.IsNullOrEmpty(editDTO.SKU_OWNER_ID) ? editDTO.SKU_OWNER_ID : CommonMethod.ConvertSkuOwner(editDTO.OWNER_ID, unity);
                        var skus = repo.GetByQuery<sku>(n => n.OWNER_ID == skuOwnerId && skuIds.Contains(n.SKU_ID));
                        #endregion

                        foreach (var detail in details)
                        {
                            // The transport mode is overwritten for each detail, so the constraint
                            // checks and FilterContactRateCharge see this detail's OTRD_UDF9.
                            receiptParam.TRANSPORT_MODE_ID = detail.OTRD_UDF9;
                            #region 计算单品费用
                            var sku = skus.FirstOrDefault(n => n.SKU_ID == detail.SKU_ID);
                            // The SKU must exist under the SKU owner and have a class, because the
                            // price row is chosen by SKU_CLASS_ID.
                            if (sku == null)
                            {
                                throw new BusinessException(C.R("BaseInfoService_000085:") + detail.SKU_ID);
                            }
                            if (string.IsNullOrEmpty(sku.SKU_CLASS_ID))
                            {
                                throw new BusinessException(C.R("BillingService_000096:") + detail.SKU_ID);
                            }
                            #region 计算应收计价
                            // Returns, through out parameters, the rate lists for the OWNER_ID and
                            // TO_OWNER_ID sides, along with the price methods, rate filters and
                            // rate detail rows used for matching below.
                            SetOtranOwnerContractRateChargesForMakeOrder(rateCacheDic, rateValueCache, rateConditionDataCache, unity, detail.OWNER_ID, detail.TO_OWNER_ID, repo, bcParam, out otranOwnerRates, out otranToOwnerRates, out priceMethods, out rateFilters, out skuClassPriceMethods);

                            // Filtering works on a copy, so removals leave otranOwnerRates intact
                            // for the error message below.
                            var rates = new List<v_contract_rate_charge>(otranOwnerRates);

                            var fromrateids = rates.Select(n => n.RATE_ID).ToList();
                            var rateinfoconstrain = repo.GetByQuery<billing_rate_constraint>(q => fromrateids.Contains(q.RATE_ID));

                            #region 过滤可能包含多条记录的计价

                            // Walking from the end keeps the indexes valid when a rate is removed.
                            // A rate is dropped only when the detail and the rate's constraint
                            // both name a transport mode and the two differ; an empty mode on
                            // either side keeps the rate.
                            for (int i = rates.Count - 1; i >= 0; i--)
                            {
                                rate = rates[i];
                                if (!string.IsNullOrEmpty(receiptParam.TRANSPORT_MODE_ID))
                                {
                                    var constrainrate = rateinfoconstrain.FirstOrDefault(f => f.RATE_ID == rate.RATE_ID);
                                    if (constrainrate != null && !string.IsNullOrEmpty(constrainrate.TRANSPORT_MODE_ID))
                                    {
                                        if (receiptParam.TRANSPORT_MODE_ID != constrainrate.TRANSPORT_MODE_ID)
                                        {
                                            rates.Remove(rate);
                                            continue;
                                        }
                                    }
                                }

                                // Rates that pass the transport check go to
                                // FilterContactRateCharge together with the working list and only
                                // the filters whose RATE_ID matches that rate.
                                FilterContactRateCharge(receiptParam, rates, rate, rateFilters.Where(n => n.RATE_ID == rate.RATE_ID).ToList(), false);
                            }

                            #endregion
                            
                            string[] currentRateIds = rates.Select(n => n.RATE_ID).ToArray();
                            // Among the surviving rates, exactly one detail row must price this
                            // SKU class. No match or several matches abort the calculation with a
                            // message listing the candidates.
                            var currentValueDetails = skuClassPriceMethods.Where(n => currentRateIds.Contains(n.RATE_ID) &&
                                                                                     !string.IsNullOrEmpty(n.GROUP_VALUE_ID) &&
                                                                                     n.GROUP_VALUE_ID == sku.SKU_CLASS_ID);

                            int valueDetailCount = currentValueDetails.Count();
                            if (valueDetailCount == 0)
                            {
                                throw new BusinessException(C.R("BillingService_000092:") + detail.LINE_ID + "," + detail.OWNER_ID + C.R("BillingService_000097") + C.R(",BillingService_000098:") + string.Join(";", otranOwnerRates.Select(n => n.RATE_ID)));
                            }
                            else if (valueDetailCount != 1)
                            {
                                throw new BusinessException(C.R("BillingService_000092:") + detail.LINE_ID + "," + detail.OWNER_ID + C.R("BillingService_000099") + "," + string.Join(";", currentValueDetails.Select(n => string.Format("{0},{1}", n.RATE_ID, n.LINE_ID))));
                            }
                            var valueDetail = currentValueDetails.First();
                            // Only the first detail sets ownerRate and the owner-side price
                            // method. Later details reuse both, even when their own matching row
                            // belongs to another rate.
                            if (ownerRate == null)
                            {
                                //取得当前计费规则的源字段信息
                                string rateId = valueDetail.RATE_ID;
                                ownerRate = rates.First(n => n.RATE_ID == rateId);
                                otranOwnerValueTable = priceMethods.First(n => n.PRICE_METHOD_ID == ownerRate.PRICE_METHOD_ID);
                            }
                            #endregion

                            #region 计算应付计价
                            // The TO_OWNER_ID side repeats the same transport-mode filtering and
                            // exactly-one-match rule, working on a fresh copy of
                            // otranToOwnerRates.
                            rates = new List<v_contract_rate_charge>(otranToOwnerRates); //重新初始化需要计算的计价集，以便下次利用
                            var torateids = rates.Select(n => n.RATE_ID).ToList();
                            var rateToconstrain = repo.GetByQuery<billing_rate_constraint>(q => torateids.Contains(q.RATE_ID));

                            #region 过滤可能包含多条记录的计价
                            for (int i = rates.Count - 1; i >= 0; i--)
                            {
                                rate = rates[i];
                                if (!string.IsNullOrEmpty(receiptParam.TRANSPORT_MODE_ID))
                                {
                                    var constrainrate = rateToconstrain.FirstOrDefault(f => f.RATE_ID == rate.RATE_ID);
                                    if (constrainrate != null && !string.IsNullOrEmpty(constrainrate.TRANSPORT_MODE_ID))
                                    {
                                        if (receiptParam.TRANSPORT_MODE_ID != constrainrate.TRANSPORT_MODE_ID)
                                        {
                                            rates.Remove(rate);
                                            continue;
                                        }
                                    }
                                }
                                FilterContactRateCharge(receiptParam, rates, rate, rateFilters.Where(n => n.RATE_ID == rate.RATE_ID).ToList(), false);
                            }

                            #endregion
                            currentRateIds = rates.Select(n => n.RATE_ID).ToArray();
                            currentValueDetails = skuClassPriceMethods.Where(n => currentRateIds.Contains(n.RATE_ID) &&
                                                                                  !string.IsNullOrEmpty(n.GROUP_VALUE_ID) &&
                                                                                  n.GROUP_VALUE_ID == sku.SKU_CLASS_ID);

                            valueDetailCount = currentValueDetails.Count();

                            if (valueDetailCount == 0)
                            {
                                throw new BusinessException(C.R("BillingService_000092:") + detail.LINE_ID + "," + detail.TO_OWNER_ID + C.R("BillingService_000100") + C.R(",BillingService_000098:") + string.Join(";", otranToOwnerRates.Select(n => n.RATE_ID)));
                            }
                            else if (valueDetailCount != 1)
                            {
                                throw new BusinessException(C.R("BillingService_000092:") + detail.LINE_ID + "," + detail.TO_OWNER_ID + C.R("BillingService_000101") + "," + string.Join(";", currentValueDetails.Select(n => string.Format("{0},{1}", n.RATE_ID, n.LINE_ID))));
                            }

                            var toValueDetail = currentValueDetails.First();
                            // As with ownerRate, only the first detail sets otranToOwnerRate.
                            if (otranToOwnerRate == null)
                            {
                                string rateId = toValueDetail.RATE_ID;
                                otranToOwnerRate = rates.First(n => n.RATE_ID == rateId);
                            }
                            #endregion
                            //计算差异价格
                            var price = detail.OTRANSFER_QTY ?? 0;
                            // The charged price is the TO_OWNER_ID side price minus the OWNER_ID
                            // side price, with null treated as 0 and the result floored at zero.
                            // For example, 12 against 8 gives 4, which with quantity 5 makes a
                            // charge of 20, while 8 against 12 gives 0.
                            var billingPrice = (toValueDetail.PRICE ?? 0) - (valueDetail.PRICE ?? 0);
                            if (billingPrice < 0)
                                billingPrice = 0;
                            // Unlike the OTR_UDF7 branch, these lines carry the detail's LINE_ID.
                            // They take their table, field and method name from the owner-side
                            // price method chosen on the first detail.
                            var line = new BillingChargeLine
                            {
                                IS_SYS = "Y",
                                BILLING_QTY = price,
                                BILLING_PRICE = billingPrice,
                                CHARGE = (billingPrice * price).ConverDecimalByUserSetting(UserSetting.PriceDigits),
                                BILLING_TABLE = otranOwnerValueTable.VALUE_TABLE,
                                BILLING_FIELD = otranOwnerValueTable.VALUE_FIELD,
                                PRICE_METHOD_NAME = otranOwnerValueTable.PRICE_METHOD_NAME,
                                LINE_ID = detail.LINE_ID
                            };

                            WmsAutoMapper.Mapper.Map(ownerRate, line);
                            billingLine.Add(line);
                            #endregion
                        }
                    }

                    // Every detail adds at least one line on both paths, so with a non-empty
                    // detail list this header is built for all of the lines.
                    if (billingLine.Count > 0)
                    {
                        BillingCharge otranOwnerCharge = new BillingCharge();
                        // The order id and the charge object come from para, while the contract
                        // and type fields come from ownerRate, meaning the first rate resolved.
                        otranOwnerCharge.BILLING_ORDER_ID = para.PrimaryValue;

                        otranOwnerCharge.RECEIVABLE_TYPE_SC = ownerRate.RECEIVABLE_TYPE_SC;
                        otranOwnerCharge.CONTRACT_TYPE_SC = ownerRate.CONTRACT_TYPE_SC;
                        otranOwnerCharge.CONTRACT_ID = ownerRate.CONTRACT_ID;
                        otranOwnerCharge.CONTRACT_NAME = ownerRate.CONTRACT_NAME;
                        otranOwnerCharge.CHARGE_OBJECT_ID = para.ObjectId;
                        otranOwnerCharge.CHARGE_OBJECT_NAME = para.ObjectName;
                        otranOwnerCharge.CONTRAST_TYPE = ownerRate.CONTRACT_TYPE_SC;
                        otranOwnerCharge.CONTRAST_CHARGE_TYPE = ownerRate.CONTRAST_CHARGE_TYPE_SC;
                        otranOwnerCharge.BILLING_BUSINESS_TYPE_SC = BillBusinessType.Otransfer;
                        // Every line is stamped with charge type N050, replacing any value the
                        // rate mapping gave it.
                        billingLine.ForEach(f =>
                        {
                            f.CHARGE_TYPE_SC = "N050";
                        });
                        // The total is the sum of the line charges, each already rounded to
                        // PriceDigits.
                        otranOwnerCharge.TOTAL_CHARGE = billingLine.Sum(n => n.CHARGE);
                        otranOwnerCharge.BillingChargeLines = billingLine;

                        // para is passed by ref, so GetPaymentID can change it before the save
                        // calls below use it. The returned id is stored on bcParam as the payment
                        // mode.
                        string PaymentID = GetPaymentID(unity, "Owner", otranOwnerCharge.CHARGE_OBJECT_ID, "Inbound", ref para, ownerRate.CONTRACT_ID);
                        bcParam.PaymentMode = PaymentID;
                        // Vouchers are saved only when IsCreatedVoucher is set. The billing log
                        // transaction id is assigned before saving, and RECEIVABLE_TYPE_SC decides
                        // whether the receivable or the payable save is used.
                        if (otranOwnerCharge.BillingChargeLines.Count > 0 && bcParam.IsCreatedVoucher)
                        {
                            otranOwnerCharge.TRANSACTION_ID = GenerateBillingLog(otranOwnerCharge);
                            if (otranOwnerCharge.RECEIVABLE_TYPE_SC == ReceivableType.Receivable)
                            {
                                SaveBillingReceivable(unity, otranOwnerCharge, para, bcParam, whconfig);
                            }
                            else
                            {
                                SaveBillingPayable(unity, otranOwnerCharge, para, bcParam, whconfig);
                            }
                        }

                        // The result always reports one contract, whose total equals the header
                        // total.
                        bcParam.CONTRACT_COUNT = 1;
                        bcParam.TOTAL_CONTRACT_CHARGE = otranOwnerCharge.TOTAL_CHARGE;
                        strResult.AppendLine(C.R("BillingService_000102"));

                        // When no voucher is created, the computed charge is kept on bcParam so
                        // the caller can read it.
                        if (!bcParam.IsCreatedVoucher) bcParam.bCharge = otranOwnerCharge;

                        return otranOwnerCharge;
                    }
                    else
                    {
                        // Reached only if no charge lines were produced.
                        throw new BusinessException(C.R("BillingService_000069"));
                    }
                }
                catch (BusinessException ex)
                {
                    // BusinessException is rethrown to the caller; other exception types are not
                    // caught here and propagate unchanged.
                    throw ex;
                }
            }
            else
            {
                // An order with no detail lines cannot be charged, and the error names the
                // transfer id.
                throw new BusinessException(String.Format(C.R("BillingService_000103"), editDTO.OTRANSFER_ID));
            }
        }
    }
}
