/*
 * Holds one payable detail line and loads its related records on first access: the payable order,
 * all lines of that order, the rate filters for their rates, the contract rate view and the rate
 * line. Each result is cached until an Init call resets it. Most lookups are keyed by the current
 * detail, so Init with a detail, or with an id and line id, must run before these properties are
 * read. Subclasses wrap their writes in Start and Commit and call the Check methods first, which
 * throw BusinessException when the loaded data is not in the state they need.
 */
using Quantum.Applications.Processor;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Configration.DTO.Query;
using SCM.Contract.Configration.IService.Proxy;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Labour;
using SCM.WMS7.Service.OperationLog;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.BillingVoucher
{
    /// <summary>
    /// 应付明细
    /// </summary>
    public partial class BillingPayableDetail : BillingRateList, IBillingPayableDetail, IBillingVoucherDetail<billing_payable, billing_payable_detail>
    {

        /// <summary>
        /// Work context passed in by the caller; the repository, unit of work, billing service and
        /// log processor are all resolved from it in the constructor.
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>The work context (_unity).</summary>
        protected IWmsWorkContext WorkContext => _unity;

        protected CrudRepositoryBase _repo;

        protected UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// Cache for Order, filled from the detail's PAYABLE_ID on first read unless set directly
        /// by Init(order).
        /// </summary>
        private billing_payable _order;

        private billing_payable_detail _detail;

        /// <summary>
        /// Cache for DetailAll; subclasses add and remove entries in it so that order totals can be
        /// summed without querying again.
        /// </summary>
        private List<billing_payable_detail> _detailAll;

        private List<billing_rate_filter> _detailAllFilter;

        /// <summary>
        /// Cache for VContractRate; cleared by both Init overloads because it depends on the
        /// order's contract.
        /// </summary>
        private v_contract_rate_charge _vContactRate;

        protected BillingService _billingService;

        public BillingPayableDetail(IWmsWorkContext unity) : base(unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _billingService = unity.Resolve<BillingService>();
            _operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
        }

        /// <summary>
        /// Cache for RateDetail; cleared whenever the detail or the order changes.
        /// </summary>
        private billing_rate_detail _rateDetail;

        /// <inheritdoc/>
        protected IOperationLogProcessor _operationLogProcessor;


        /// <inheritdoc/>
        public billing_payable_detail Detail
        {
            get
            {
                return _detail;
            }
        }

        /// <inheritdoc/>
        public billing_payable Order
        {
            get
            {
                if (_order == null)
                {
                    _order = this.GetOrder();
                }
                return _order;
            }
        }

        /// <inheritdoc/>
        public List<billing_payable_detail> DetailAll
        {
            get
            {
                if (_detailAll == null)
                {
                    _detailAll = this.GetOrderDetail();
                }
                return _detailAll;
            }
        }

        /// <inheritdoc/>
        public List<billing_rate_filter> DetailAllFilter
        {
            get
            {
                if (_detailAllFilter == null)
                {
                    _detailAllFilter = this.GetRatefilter();
                }
                return _detailAllFilter;
            }
        }

        /// <inheritdoc/>
        public v_contract_rate_charge VContractRate
        {
            get
            {
                if (_vContactRate == null)
                {
                    _vContactRate = this.GetContractRate();
                }
                return _vContactRate;
            }
        }

        /// <inheritdoc/>
        public billing_rate_detail RateDetail
        {
            get
            {
                if (_rateDetail == null)
                {
                    _rateDetail = this.GetRateDetail();
                }

                return _rateDetail;
            }
        }

        private billing_payable GetOrder()
        {
            return _repo.GetByID<billing_payable>(_detail.PAYABLE_ID);
        }

        private List<billing_payable_detail> GetOrderDetail()
        {
            return _repo.GetByQuery<billing_payable_detail>(q => q.PAYABLE_ID==_detail.PAYABLE_ID );
        }

        private List<billing_rate_filter> GetRatefilter()
        {
            // Rate ids are de-duplicated first, so lines with rates A, A and B query the filters
            // of A and B only.
            List<string> rateids = DetailAll.Select(s => s.RATE_ID).Distinct().ToList();
            return _repo.GetByQuery<billing_rate_filter>(q => rateids.Contains(q.RATE_ID));
        }

        /// <summary>The holiday types (HOLIDAY_TYPE) of the rate line lineId of rate rateId.</summary>
        protected string GetHolidayType(string rateId, decimal lineId)
        {
            // Returns null when no rate line matches the rate and line id.
            return _repo.Get<billing_rate_detail>(n => n.RATE_ID == rateId && n.LINE_ID == lineId)?.HOLIDAY_TYPE;
        }

        /// <summary>
        /// The rate line of the detail's rate: the level line it was charged by (LEVEL_LINE_ID),
        /// else the rate's first line.
        /// </summary>
        private billing_rate_detail GetRateDetail()
        {
            var rateId = _detail.RATE_ID;
            var levelLineId = _detail.LEVEL_LINE_ID;
            return _repo.GetByQuery<billing_rate_detail>(n => n.RATE_ID == rateId)
                .OrderBy(n => levelLineId.HasValue && n.LINE_ID == levelLineId.Value ? 0 : 1).ThenBy(n => n.LINE_ID).FirstOrDefault();
        }

        private v_contract_rate_charge GetContractRate()
        {
            // Reading Order loads the payable if it is not cached, so this lookup needs a current
            // detail or order.
            var contractId = this.Order.CONTRACT_ID;
            return _repo.Get<v_contract_rate_charge>(n=> n.RATE_ID==_detail.RATE_ID
            && n.CONTRACT_ID==contractId);
        }

        private string GetHolidayDate(DateTime day)
        {
            // Stays empty when the holiday service returns null or no entries.
            string type = string.Empty;
            var d = day.ToString("yyyy-MM-dd");
            // The day is sent as a yyyy-MM-dd string, and only the first returned holiday's type
            // is used.
            List<HolidayQueryDTO> holidays = BaseInfoServiceProxy.GetInstance().GetHolidayQuerydtoList(d);
            if (holidays != null && holidays.Count > 0)
            {
                type = holidays[0].HolidayType;
            }

            return type;
        }


        /// <inheritdoc/>
        public void Init(billing_payable_detail detail)
        {
            // Switching to another detail drops the cached order, contract rate and rate detail,
            // since each depends on the detail. The line lists are cleared as well.
            _detail = detail;
            _order = null;
            _vContactRate = null;
            _rateDetail = null;
            _detailAll = null;
            _detailAllFilter = null;
        }

        /// <inheritdoc/>
        public void Init(billing_payable order)
        {
            _order = order;
            _vContactRate = null;
            _rateDetail = null;
        }

        /// <inheritdoc/>
        public void Init(string id,decimal lineId)
        {
            this.Init(_repo.GetByID<billing_payable_detail>(id,lineId));
        }

        /// <inheritdoc/>
        protected void Start()
        {
            // Turns off automatic change detection for the work that follows; Commit turns it back
            // on after saving.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
        }

        /// <inheritdoc/>
        protected void Commit()
        {
            _unitofWork.Commit();
            // The data context is cast to DbContext to reach its ChangeTracker again.
            var context = (this._unitofWork.DataContext as DbContext);
            context.ChangeTracker.AutoDetectChangesEnabled = true;
        }

        /// <inheritdoc/>
        protected void CheckExist()
        {
            // Passes as long as either the order or the detail has been set.
            if (_order == null && _detail == null)//检查委托单是否存在
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <inheritdoc/>
        protected virtual void CheckOrderType()
        {
            // Orders of the Storage business type are rejected here; subclasses may override this
            // check.
            if (this.Order.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage)//检查单据业务类型
            {//暂不支持
                throw new BusinessException(C.R("Processor_BillingVoucher_000001"));

            }
        }

        /// <inheritdoc/>
        protected virtual void CheckOrderStatus(decimal status)
        {
            if (this.Order.STATUS != status)//检查单据状态
            {
                // The message names the required status, looked up by code in the billing invoice
                // status settings.
                var codeSetting = new SysCodeSetting(SysCodeSetting.BILLING_INVOICE_STATUS, _unity);
                throw new BusinessException(
                    string.Format(C.R("Processor_BillingVoucher_000002"), codeSetting.GetDetailName(status.ToString())));//单据状态为{0},请刷新后再重试。
            }
        }

        /// <inheritdoc/>
        protected void CheckHasRate()
        {
            // Rental orders whose line has no rate get their own message; every other order needs
            // a rate line with a RATE_ID and a contract rate, and both are loaded here if not yet
            // cached.
            if (Order.BILLING_BUSINESS_TYPE_SC == "Rental" && string.IsNullOrWhiteSpace(_detail.RATE_ID))
            {
                throw new BusinessException(C.R("RENTAL_INVOICE_NOT_REFRESH"));
            }
            else if (this.RateDetail == null || string.IsNullOrEmpty(RateDetail.RATE_ID) || this.VContractRate == null)//检查是否存在计价规则
            {
                throw new BusinessException(C.R("Processor_BillingVoucher_000003"));
            }
        }
    }
}
