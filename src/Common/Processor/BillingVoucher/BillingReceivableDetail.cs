/*
 * Holds one bill line of a receivable billing voucher and the data lazily loaded around it, runs
 * the checks other voucher operations need, and reverses or confirms a chargeback of the whole
 * bill. Init sets the current line or bill and clears the caches. The Order, DetailAll,
 * DetailAllFilter, VContractRate and RateDetail properties then load on first read from the
 * repository, keyed by that line. The two chargeback methods send a message event built from the
 * bill's source inbound, outbound or ownership-transfer document, rewrite the bill's invoice
 * status rows and status, and commit through the shared unit of work.
 */
using SCM.Message.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Param;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.BillingVoucher.Params;
using System.Data;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Exception;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Proxy.ApiDataDTO;
using JsonConvert = Quantum.FrameWorkCore.JsonEx.JsonConvert;
using SCM.WMS7.DTO.Enum;
using SCM.Configration.DTO.Query;
using SCM.Contract.Configration.IService.Proxy;
using SCM.Contract.WMS7.IService.Proxy;
using SCM.WMS7.Service.OperationLog;

namespace SCM.WMS7.Service.Common.Processor.BillingVoucher
{
    public partial class BillingReceivableDetail : BillingRateList, IBillingReceivableDetail, IBillingVoucherDetail<billing_receivable, billing_receivable_detail>
    {
        #region 声明

        /// <summary>
        /// Work context handed to the base class; the repository, unit of work, billing service and
        /// operation log processor are all resolved from it in the constructor.
        /// </summary>
        protected IWmsWorkContext _unity;

        protected CrudRepositoryBase _repo;
        protected UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// The _order, _vContactRate, _detailAll, _detailAllFilter and _rateDetail fields are
        /// caches that a null value marks as not yet loaded; _detail is the key they are loaded
        /// for.
        /// </summary>
        private billing_receivable _order;
        private billing_receivable_detail _detail;
        private v_contract_rate_charge _vContactRate;
        private List<billing_receivable_detail> _detailAll;
        private List<billing_rate_filter> _detailAllFilter;

        protected BillingService _billingService;

        public BillingReceivableDetail(IWmsWorkContext unity) : base(unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _billingService = unity.Resolve<BillingService>();
            _operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
        }

        protected IOperationLogProcessor _operationLogProcessor;

        public billing_receivable_detail Detail
        {
            get
            {
                return _detail;
            }
        }
        public List<billing_receivable_detail> DetailAll
        {
            get
            {
                // Loaded once per line set by Init(detail); later reads return the same list until
                // Init clears it.
                if (_detailAll == null)
                {
                    _detailAll = GetOrderDetail();
                }
                return _detailAll;
            }

        }

        public List<billing_rate_filter> DetailAllFilter
        {
            get
            {
                // Built from DetailAll, so reading it also loads the bill's lines if they are not
                // cached yet.
                if(_detailAllFilter == null)
                {
                    _detailAllFilter = GetRatefilter();
                }
                return _detailAllFilter;
            }
        }

        public billing_receivable Order
        {
            get
            {
                // Loaded from the current line's RECEIVABLE_ID unless Init(order) has already
                // placed a bill here.
                if (_order == null)
                {
                    _order = GetOrder();
                }
                return _order;
            }
        }

        public v_contract_rate_charge VContractRate
        {
            get
            {
                // Needs both the current line's RATE_ID and the bill's contract, so a line must be
                // set before this is read.
                if (_vContactRate == null)
                {
                    _vContactRate = GetContractRate();
                }
                return _vContactRate;
            }
        }

        private billing_rate_detail _rateDetail;


        public billing_rate_detail RateDetail
        {
            get
            {
                if (_rateDetail == null)
                {
                    _rateDetail = GetRateDetail();
                }
                return _rateDetail;
            }
        }

        #endregion 声明

        #region  数据获取

        private billing_receivable GetOrder()
        {
            // Reads _detail, so the first read of Order after Init(order) with no line set fails
            // here only if the cache was cleared; Init(order) itself fills the cache.
            return _repo.GetByID<billing_receivable>(_detail.RECEIVABLE_ID);
        }

        private List<billing_receivable_detail> GetOrderDetail()
        {
            // All lines of the same bill as the current line, the current line included.
            return _repo.GetByQuery<billing_receivable_detail>(q => q.RECEIVABLE_ID == _detail.RECEIVABLE_ID,  true);
        }

        private List<billing_rate_filter> GetRatefilter()
        {
            // Distinct rate ids of the bill's lines, so each rate's filters are queried once; with
            // lines on rates R1, R1, R2 the query asks for R1 and R2.
            List<string> rateids = DetailAll.Select(s => s.RATE_ID).Distinct().ToList();
            return _repo.GetByQuery<billing_rate_filter>(q => rateids.Contains(q.RATE_ID), true);
        }


        /// <summary>The holiday types (HOLIDAY_TYPE) of the rate line lineId of rate rateId.</summary>
        protected string GetHolidayType(string rateId, decimal lineId)
        {
            // Returns null when the rate has no line with that LINE_ID.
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
            var contractId = Order.CONTRACT_ID;
            // The contract comes from the bill, so this loads Order first when it is not cached.
            return _repo.Get<v_contract_rate_charge>(n => n.RATE_ID == _detail.RATE_ID && n.CONTRACT_ID == contractId);
        }

        private string GetHolidayDate(DateTime day)
        {
            string type = string.Empty;
            // The holiday service is queried with the day in yyyy-MM-dd form; the first returned
            // entry's type is used and an empty string means no holiday was found.
            string etime = day.ToString("yyyy-MM-dd");
            List<HolidayQueryDTO> holidayList = BaseInfoServiceProxy.GetInstance().GetHolidayQuerydtoList(etime);
            if (holidayList != null && holidayList.Count > 0)
            {
                type = holidayList[0].HolidayType;
            }
            return type;
        }

        #endregion  数据获取

        #region 初始化方法

        /// <summary>
        /// Switching to another line clears the cached bill, contract rate and rate detail so they
        /// are reloaded for it. The cached line list and rate filters are cleared as well.
        /// </summary>
        public void Init(billing_receivable_detail detail)
        {
            // Every cache is cleared here because each of them is keyed by the line or by the bill
            // the line belongs to.
            this._detail = detail;
            this._order = null;
            this._vContactRate = null;
            this._rateDetail = null;            //缓存模式详情
            this._detailAll = null;
            this._detailAllFilter = null;

        }

        public void Init(billing_receivable order)
        {
            // Only the caches that come from the bill's contract and the line's rate are cleared;
            // the current line and the cached line list and filters are kept.
            this._order = order;
            this._vContactRate = null;
            this._rateDetail = null;
        }

        public void Init(string id, decimal lineId)
        {
            // Loads the line by its composite key of bill id and line id, then resets the caches
            // through Init(detail).
            Init(_repo.GetByID<billing_receivable_detail>(id, lineId));
        }
        #endregion 初始化方法

        #region 基础方法

        protected void Start()
        {
            // Turns off automatic change detection for a batch of updates; Commit turns it back
            // on, so each Start needs a matching Commit.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
        }

        protected void Commit()
        {
            // Detection is only re-enabled after the commit returns; if the commit throws it stays
            // off.
            _unitofWork.Commit(true);
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
        }

        protected void CheckExist()
        {
            // Passes when either a bill or a line is set; with only a line set, Order is loaded
            // from it later.
            if (_order == null && _detail == null)
                throw new BusinessException(C.R("AssetsManager_000018"));
        }


        protected virtual void CheckOrderType()
        {
            // Storage bills are rejected by this check; other business types pass.
            if (Order.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage)
            {
                throw new BusinessException(C.R("Processor_BillingVoucher_000001"));
            }
        }



        protected virtual void CheckOrderStatus(params decimal[] status)
        {
            
            // The message lists the allowed status names, not the current one. With allowed
            // statuses 10 and 20 the loop builds "name10,name20," and the trailing comma is
            // trimmed before formatting.
            if (!status.Contains(Order.STATUS))
            {
                SysCodeSetting sc = new SysCodeSetting(SysCodeSetting.BILLING_INVOICE_STATUS, null);
                string msg = string.Empty;
               
                foreach(decimal s in status)
                {
                    msg += sc.GetDetailName(s.ToString()) + ",";
                }
                throw new BusinessException(string.Format(C.R("Processor_BillingVoucher_000002"), msg.Trim(',')));
            }
        }

        protected void CheckHasRate()
        {
            // A Rental bill line without a rate gets its own message; a Rental line that has a
            // rate falls through to the general check below.
            if(Order.BILLING_BUSINESS_TYPE_SC == "Rental" && string.IsNullOrWhiteSpace(_detail.RATE_ID))
            {
                throw new BusinessException(C.R("RENTAL_INVOICE_NOT_REFRESH"));
            }
            else
            {
                // Reading RateDetail and VContractRate here loads and caches them, and both must
                // exist with a rate id for the check to pass.
                if (RateDetail == null || string.IsNullOrEmpty(RateDetail.RATE_ID) || VContractRate == null)
                    throw new BusinessException(C.R("Processor_BillingVoucher_000003"));
            }
        }

        #endregion

        #region 功能实现

        /// <summary>
        /// 回退未收款总账单
        /// </summary>
        public void CancelChargeback()
        {
            CheckExist();
            var user = UserContext.GetLoginUser();


            // When Order cannot be loaded the method returns without doing anything.
            if (Order != null)
            {
                // A bill flagged as synced to OMS is deleted there first. Any failure of the call
                // is rethrown with its message wrapped in a localized text.
                if (Order.IS_EDI_SYNC_OMS == "Y")
                {
                    BatchResult result = null;
                    try
                    {
                        var proxy = SCMOMSClient.GetInstance();
                        var args = new BatchArgs();
                        args.Ids = new string[] { Order.RECEIVABLE_ID };
                        result = proxy.DeleteBillingReceivable(args);
                    }
                    catch (Exception e)
                    {
                        throw new Exception(string.Format(C.R("Processor_BillingVoucher_000015"), e.Message));
                    }
                    if (result != null)
                    {
                        // A result item whose Type is false marks a failed deletion; its message
                        // is reported with the bill id.
                        var enmityResult = result.Result.FirstOrDefault(f => !f.Type);
                        if (enmityResult != null)
                        {
                            throw new Exception(Order.RECEIVABLE_ID + "," + string.Format(C.R("Processor_BillingVoucher_000016"), enmityResult.Message));
                        }
                        // The flag reset is committed at once, so it stays saved even if the
                        // message event or status update below fails.
                        Order.IS_EDI_SYNC_OMS = "N";
                        _repo.Update<billing_receivable>(Order);
                        _unitofWork.Commit(true);
                    }
                }
                // Resolves the bill's source document; types other than Inbound, Outbound and
                // Otransfer, or a missing document, stop the chargeback here.
                var torbezaReceivableChargeback = GetOmsIDByOrder(Order);
                if (torbezaReceivableChargeback == null)
                {
                    throw new Exception(C.R("Processor_BillingVoucher_000017"));
                }
                // The event payload is a nine-string array; the warehouse id keeps only its last
                // dot-separated segment, so "A.B.WH01" is sent as "WH01".
                var jsonData = SCMMessageClinet.GetInstance().ExcuteEvent("", C.R("Processor_BillingVoucher_000018"),
                    user.TTID,
                    JsonConvert.JsonSerializer(new string[] {torbezaReceivableChargeback.OMS_ORDER_ID,
                        torbezaReceivableChargeback.BILLING_BUSINESS_TYPE_NAME, Order.BILLING_ORDER_ID,
                        Order.TOTAL_CONTRACT_CHARGE.ToString(), Order.WH_ID.Split('.').LastOrDefault(), Order.CHARGE_OBJECT_ID, Order.CHARGE_OBJECT_NAME, C.R("Processor_BillingVoucher_000019"), user.UserID}));
                // Only an explicit false Flag fails the call; a null response is treated as
                // success.
                if (jsonData != null && jsonData.Flag == false)
                {
                    throw new BusinessException(C.R("Processor_BillingVoucher_000020") + jsonData.Msg.ToString());
                }
                //作废所有的invoice_status 记录
                var billingInvoices = _repo.GetByQuery<billing_invoice_status>(n => n.INVOICE_ID == Order.RECEIVABLE_ID
                && n.INVOICE_TYPE == InvoiceType.Receivable, true).Where(w => w.STATUS > 10);
                // Rows past status 10 lose their execution stamp, so they count as not yet
                // executed again when ConfirmChargeback runs.
                foreach (var bill in billingInvoices)
                {
                    bill.EXECUTE_DATE = null;
                    bill.EXECUTE_BY = null;
                    CommonMethod.AutoFillModelData(bill, _unity, true);
                    _repo.Update<billing_invoice_status>(bill);
                }
                // Status 25 is set on the bill once the reversal has been sent and its status rows
                // reset.
                Order.STATUS = 25;
                Order.UPDATED_DATE = DateTime.Now;
                Order.UPDATED_BY = user.UserID;
                _repo.Update<billing_receivable>(Order);
                _unitofWork.Commit(true);
            }
        }

        /// <summary>
        /// 确认总账单完全回退
        /// </summary>
        public void ConfirmChargeback()
        {
            CheckExist();
            var user = UserContext.GetLoginUser();
            // Uses the same source-document lookup and event as CancelChargeback, with a different
            // action text in the payload.
            var torbezaReceivableChargeback = GetOmsIDByOrder(Order);
            if (torbezaReceivableChargeback == null)
            {
                throw new Exception(C.R("Processor_BillingVoucher_000017"));
            }
            var jsonData = SCMMessageClinet.GetInstance().ExcuteEvent("", C.R("Processor_BillingVoucher_000018"),
                user.TTID,
                JsonConvert.JsonSerializer(new string[] {torbezaReceivableChargeback.OMS_ORDER_ID,
                    torbezaReceivableChargeback.BILLING_BUSINESS_TYPE_NAME, Order.BILLING_ORDER_ID,
                    Order.TOTAL_CONTRACT_CHARGE.ToString(), Order.WH_ID.Split('.').LastOrDefault(), Order.CHARGE_OBJECT_ID, Order.CHARGE_OBJECT_NAME, C.R("Processor_BillingVoucher_000021"), user.UserID}));
            if (jsonData != null && jsonData.Flag == false)
            {
                throw new BusinessException(string.Format(C.R("Processor_BillingVoucher_000022"), jsonData.Msg));
            }
            // This filters INVOICE_TYPE by InvoiceType.Receivable, as CancelChargeback does.
            var list = _repo.GetByQuery<billing_invoice_status>(q => q.INVOICE_ID == Order.RECEIVABLE_ID && q.INVOICE_TYPE == InvoiceType.Receivable, true);
            // Stays 10 when no status row qualifies below.
            int status = 10;
            if (list != null && list.Count > 0)
            {
                foreach (var item in list)
                {
                    // A row qualifies when its status is not 15, 20 or 30 and it has no real
                    // execution date, where DateTime.MinValue counts as none. Each qualifying row
                    // is stamped, and the last one found sets the bill status. For example, rows
                    // 10 and 25 without dates and a row with status 30 give the bill status 25.
                    if (item.STATUS != 15 && item.STATUS != 30 && item.STATUS != 20 && (!item.EXECUTE_DATE.HasValue || item.EXECUTE_DATE == DateTime.MinValue)) //已确认、已完成、已生成
                    {
                        item.EXECUTE_DATE = DateTime.Now;
                        item.EXECUTE_BY = user.UserID;
                        status = item.STATUS;
                    }
                }
            }

            // The bill status is the one taken from the status rows, not a fixed value as in
            // CancelChargeback.
            Order.STATUS = status;
            Order.UPDATED_DATE = DateTime.Now;
            Order.UPDATED_BY = user.UserID;
            _repo.Update<billing_receivable>(Order);
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 根据账单获取CMST（验收、出仓、调拨）
        /// </summary>
        /// <param name="receivable"></param>
        /// <returns></returns>
        private TorbezaReceivableChargeback GetOmsIDByOrder(billing_receivable receivable)
        {
            // BILLING_ORDER_ID is read as the key of a receipt, shipping order or ownership
            // transfer depending on the bill's business type.
            var orderId = receivable.BILLING_ORDER_ID;
            var businessType = receivable.BILLING_BUSINESS_TYPE_SC;
            switch (businessType)
            {
                case "Inbound":
                    // Inbound bills map to the receipt's INBOUND_ID.
                    var receipt = _repo.GetByID<receipt>(orderId);
                    if (receipt != null)
                    {
                        return new TorbezaReceivableChargeback
                        {
                            BILLING_BUSINESS_TYPE_NAME = C.R("Processor_BillingVoucher_000023"),//验收单
                            OMS_ORDER_ID = receipt.INBOUND_ID
                        };
                    }
                    break;

                case "Outbound":
                    // Outbound bills map to the shipping order's OUTBOUND_ID.
                    var shippingOrder = _repo.GetByID<shipping_order>(orderId);
                    if (shippingOrder != null)
                    {
                        return new TorbezaReceivableChargeback
                        {
                            BILLING_BUSINESS_TYPE_NAME = C.R("Processor_BillingVoucher_000024"),//出仓单
                            OMS_ORDER_ID = shippingOrder.OUTBOUND_ID
                        };
                    }
                    break;

                case "Otransfer":
                    // Ownership transfer bills map to the transfer's OMS_TRANSFER_ID.
                    var invOtransfer = _repo.GetByID<inv_otransfer>(orderId);
                    if (invOtransfer != null)
                    {
                        return new TorbezaReceivableChargeback
                        {
                            BILLING_BUSINESS_TYPE_NAME = C.R("Processor_BillingVoucher_000025"),//所有权调拨单
                            OMS_ORDER_ID = invOtransfer.OMS_TRANSFER_ID
                        };
                    }
                    break;

                default:
                    break;
            }
            // Reached for any other business type or when the source document is not found; both
            // chargeback methods then throw.
            return null;
        }


        #endregion
    }
}
