/*
 * Loads one billing contract and answers questions about it: its payment mode links, those links
 * joined with their payment mode records, and whether it may take payment mode clause changes.
 * Init sets the contract that the cached ContractPaymentModes property and the Check methods read,
 * so it must run before them. GetPaymentModes and GetPaymentModeWithPayments take their own
 * contract id and do not touch that state. Start switches off automatic change detection on the
 * unit of work's context, and Commit saves and switches it back on.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Billing
{
    public class ContractService
    {
        private Quantum.Framework.IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitOfWork;
        private CrudRepositoryBase _repo;

        private billing_contract _contract;

        private List<billing_contract_payment_mode> _contractPaymentModes;
        public List<billing_contract_payment_mode> ContractPaymentModes
        {
            get
            {
                if (_contractPaymentModes == null)
                {
                    // Loaded on first read for the current contract and then kept, so later reads
                    // skip the query until Init clears it.
                    _contractPaymentModes = _repo.GetByQuery<billing_contract_payment_mode>(n => n.CONTRACT_ID == _contract.CONTRACT_ID, true, false);
                }
                return _contractPaymentModes;
            }
        }

        public billing_contract Contract
        {
            get { return _contract; }
            private set { _contract = value; }
        }

        /// <summary>
        /// 根据合同获取付款方式
        /// </summary>
        /// <param name="contractId"></param>
        public List<BillingContractPaymentModeQueryDTO> GetPaymentModes(string contractId)
        {
            var paymentModes = _repo.GetByQuery<billing_contract_payment_mode>(n => n.CONTRACT_ID == contractId, true, false);
            return WmsAutoMapper.Mapper.Map<List<billing_contract_payment_mode>, List<BillingContractPaymentModeQueryDTO>>(paymentModes);
        }

        public List<BillingContractPaymentModeWithPaymentQueryDTO> GetPaymentModeWithPayments(string contractId)
        {
            List<BillingContractPaymentModeWithPaymentQueryDTO> ret = null;
            var paymentModes = _repo.GetByQuery<billing_contract_payment_mode>(n => n.CONTRACT_ID == contractId, true, false);
            // With no links the method returns an empty list rather than null, and skips the
            // second query.
            if (paymentModes.Count > 0)
            {
                var paymentModeIds = paymentModes.Select(n => n.PAYMENT_MODE_ID).ToList();
                // One query fetches every referenced payment mode at once, instead of one query
                // per link.
                List<payment_mode> paymentList = _repo.GetByQuery<payment_mode>(n => paymentModeIds.Contains(n.PAYMENT_MODE_ID), true, false);
                ret = WmsAutoMapper.Mapper.Map<List<billing_contract_payment_mode>, List<BillingContractPaymentModeWithPaymentQueryDTO>>(paymentModes);

                foreach (var model in ret)
                {
                    // A link whose payment mode record is not found stays as mapped, without the
                    // extra payment fields.
                    var payment = paymentList.FirstOrDefault(n => n.PAYMENT_MODE_ID == model.PAYMENT_MODE_ID);
                    if (payment != null)
                    {
                        model.Extend(payment, string.Empty);
                    }
                }
            }
            else
            {
                ret = new List<BillingContractPaymentModeWithPaymentQueryDTO>();
            }
            return ret;
        }

        public void Init(string contractId)
        {
            _contract = _repo.GetByID<billing_contract>(contractId);
            // Clearing the cache makes ContractPaymentModes reload for the newly loaded contract
            // rather than return the previous one's links.
            _contractPaymentModes = null;
        }

        public void Start()
        {
            //关闭自动跟踪
            _unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
        }

        public void Commit()
        {
            _unitOfWork.Commit(true);
            // Detection is only switched back on after a successful commit; if Commit throws, it
            // stays off.
            _unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
        }

        public void CheckPaymentModeClausse()
        {
            // Existence is checked first because the status and clause checks read fields of
            // _contract and would fail on null.
            CheckExist();
            CheckStatus(ContractStatus.Open);
            CheckClausse("10");
        }

        private void CheckClausse(string clausse)
        {
            if (_contract.CONTRACT_CLAUSSE_SC == clausse)
            {
                var clausseOptionSc = new SysCodeSetting(SysCodeSetting.CONTRACT_CLAUSE, _unity);
                // The message shows the clause's display name from the contract clause code
                // setting, not the raw code.
                throw new BusinessException(string.Format(C.R("Billing_000012"), clausseOptionSc.GetDetailName(clausse)));
            }
        }

        private void CheckStatus(int status)
        {
            // STATUS is stored as a decimal, so the integer status is converted before comparing.
            if (_contract.STATUS != Convert.ToDecimal(status))
            {
                var allstatusOptionSc = new SysCodeSetting(SysCodeSetting.CONTRACT_STATUS, _unity);
                throw new BusinessException(string.Format(C.R("Billing_000013"), allstatusOptionSc.GetDetailName(status.ToString())));
            }
        }

        protected void CheckExist()
        {
            if (_contract == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }
    }
}
