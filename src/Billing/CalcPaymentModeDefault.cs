/*
 * Chooses one payment mode for a billing contract. Calc loads candidates that match the contract
 * type and business type and are either standard or belong to the charge object. If any exist, it
 * keeps those the contract lists; if the contract lists none of them, it keeps only the
 * non-standard ones. It returns the first remaining mode, or null when none remain, which includes
 * the case where every candidate was standard and unlisted.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Billing
{
    public class CalcPaymentModeDefault : ICalcPaymentMode
    {
        private IPaymentModeRepository repository;
        private IBillingContractPaymentModeRepository contractRepository;

        public CalcPaymentModeDefault(IPaymentModeRepository repository, IBillingContractPaymentModeRepository contractRepository)
        {
            this.repository = repository;
            this.contractRepository = contractRepository;
        }

        public payment_mode Calc(PaymentModeParameters parameters)
        {
            var paymentModes = repository.GetByQuery(s => s.CONTRACT_TYPE_SC == parameters.ContractType &&( s.STANDARD_PAYMENT == "Y" || s.CHARGE_OBJECT_ID == parameters.ObjectId) && s.BILLING_BUSINESS_TYPE_SC == parameters.BusinessType);
            if (paymentModes.Count > 0)
            {
                var contractPaymentModes = contractRepository.GetByQuery(n => n.CONTRACT_ID == parameters.ContractId);
                // Duplicate ids from the contract's rows are collapsed, and candidates are matched
                // on PAYMENT_MODE_ID.
                var forContractModes = UsingContractPaymentMode(paymentModes, contractPaymentModes.Select(n => n.PAYMENT_MODE_ID).Distinct().ToList());
                if (forContractModes.Count > 0)
                {
                    paymentModes = forContractModes;
                }
                else
                {
                    paymentModes = UsingUnstandardPaymentMode(paymentModes);
                }
            }
            // No ordering is applied, so when several modes remain, the order returned by the
            // repository decides which one is picked.
            return paymentModes.FirstOrDefault();
        }

        /// <summary>
        /// 获取匹配合同支付方式的行
        /// </summary>
        /// <param name="paymentModes"></param>
        /// <param name="idsInContract">合同内包含的结算中心的已设置的支付方式的id列表</param>
        /// <returns></returns>
        private List<payment_mode> UsingContractPaymentMode(List<payment_mode> paymentModes, List<string> idsInContract)
        {
            return paymentModes.Where(n => idsInContract.Contains(n.PAYMENT_MODE_ID)).ToList();
        }
        /// <summary>
        /// 获取非标准的支付方式
        /// </summary>
        /// <param name="paymentModes"></param>
        /// <returns></returns>
        private List<payment_mode> UsingUnstandardPaymentMode(List<payment_mode> paymentModes) 
        {
            return paymentModes.Where(n => n.STANDARD_PAYMENT != "Y").ToList();
        }
    }
}
