/*
 * Manages the state of one payable order (billing_payable) at a time: confirmation, carrier
 * confirmation, reverse confirmation and deletion. Callers first pick the order with Init, by id
 * or by entity. Init also clears the cached detail rows and status rows. Details and AllStatus
 * then reload lazily, keyed by the current order's PAYABLE_ID. Each status change follows the same
 * steps: check that the order exists and is in an allowed status, stamp the matching
 * billing_invoice_status row, update the order, write event and operation logs, then commit
 * through UnitOfWorkWrap. The batch overloads call Init again for each id and collect a SyncResult
 * per id instead of stopping at the first failure.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Infrastructure;
using SCM.Message.DTO.WMSDTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enums;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Billing
{
    public class PayableService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IPayableService, IAppService
    {
        /// <summary>
        /// Work context used to resolve every collaborator, and passed on for warehouse lookups,
        /// setting switches and background tasks.
        /// </summary>
        private IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Filled on first read of LoginUser; that same user is reused for the rest of this
        /// instance's life.
        /// </summary>
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO _user;

        public PayableService(IWmsWorkContext unity)
        {
            _unity = unity;
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _repo = unity.Resolve<CrudRepositoryBase>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            mqTool = unity.Resolve<MessageTool>();
            _operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
            // As the receivables: by default only status 10 may be deleted.
            _canDelectStatus = new List<decimal>() { 10 };
            // Turns status codes into display names for the error messages built in CheckStatus
            // and CheckProcessExists.
            _setting = new SysCodeSetting(SysCodeSetting.BILLING_INVOICE_STATUS, unity);
        }

        public Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        /// <summary>
        /// Current order, set only by Init. It is null before Init or when the id lookup yields
        /// null, and CheckExist turns that null into a BusinessException.
        /// </summary>
        private billing_payable _order;
        private List<billing_payable_detail> _details;
        private List<billing_invoice_status> _allStatus;

        public List<billing_payable_detail> Details
        {
            get
            {
                if (_details == null)
                {
                    // Depends on _order, so read it only after Init has set a non-null order. The
                    // list stays cached until Init calls Reset.
                    _details = _repo.GetByQuery<billing_payable_detail>(n => n.PAYABLE_ID == _order.PAYABLE_ID);
                }
                return _details;
            }
        }
        public List<billing_invoice_status> AllStatus
        {
            get
            {
                if (_allStatus == null)
                {
                    // Per-step status rows for this payable. Confirm and CarrierConfirm look up
                    // the target row with First, so a missing row throws
                    // InvalidOperationException, not a BusinessException.
                    _allStatus = _repo.GetByQuery<billing_invoice_status>(n => n.INVOICE_ID == _order.PAYABLE_ID && n.INVOICE_TYPE == InvoiceType.Payable);
                }
                return _allStatus;
            }
            // SetRelatedData uses this setter to preload rows. Init's Reset clears them again, so
            // preloading only sticks if it happens after Init.
            set { _allStatus = value; }
        }
        public UnitOfWork<scmwmsContext> UnitOfWork => _unitofWork;
        /// <summary>
        /// Statuses in which Delete is allowed; the constructor sets it to the single value 10.
        /// </summary>
        private List<decimal> _canDelectStatus;
        private SysCodeSetting _businessType;

        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;

        private MessageTool mqTool;
        /// <summary>
        /// Filled lazily in Init, not in the constructor. SendMessage(IWmsWorkContext) needs it, so
        /// it must run after Init.
        /// </summary>
        private BillingService billService;
        SysCodeSetting _setting;
        private IOperationLogProcessor _operationLogProcessor;
        public void Init(string id)
        {
            // Looks the order up by id and hands it to the entity overload, so both overloads end
            // the same way: order set, billing service ready, caches cleared.
            Init(_repo.Get<billing_payable>(q => q.PAYABLE_ID == id));
        }

        public void Init(billing_payable order)
        {
            _order = order;
            // The billing service resolves this service in its constructor, so it is taken here, not there.
            billService = billService ?? _unity.Resolve<BillingService>();
            // Clears the cached rows so that batch loops, which call Init again for each id, never
            // reuse the previous order's details or status rows.
            Reset();
        }

        public billing_payable Get(string id)
        {
            return _repo.Get<billing_payable>(q => q.PAYABLE_ID == id);
        }

        /// <summary>
        /// A null argument keeps lazy loading from the repository.
        /// </summary>
        public void SetRelatedData(List<billing_invoice_status> status = null)
        {
            if (status != null)
            {
                AllStatus = status;
            }
        }

        private void Reset()
        {
            _details = null;
            _allStatus = null;
        }
        private void CheckExist()
        {
            if (_order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }
        /// <summary>
        /// Throws unless the order's current status is in the allowed list. The message shows the
        /// display names of every allowed status, joined by commas. For example, if only
        /// WAIT_EXECUTE is allowed and the order is EXECUTED, the error names WAIT_EXECUTE.
        /// </summary>
        private void CheckStatus(decimal[] status)
        {
            if (!status.Contains(_order.STATUS))
            {
                List<string> displayStatus = new List<string>();
                foreach (var item in status)
                {
                    displayStatus.Add(_setting.GetDetailName(item.ToString()));
                }
                throw new BusinessException(string.Format(C.R("Billing_000014"), string.Join(",", displayStatus)));
            }
        }
        /// <summary>
        /// 确认
        /// </summary>
        public void Confirm()
        {
            decimal statusId = (decimal)PayableStatus.EXECUTED;
            var user = LoginUser;
            CheckExist();
            decimal oldStatus = _order.STATUS;
            // The carrier-review switch decides the status Confirm starts from. With the switch
            // on, the order must already be WAIT_CARRIER_REVIEW (reached through CarrierConfirm);
            // with it off, it must be WAIT_EXECUTE.
            decimal curStatus = IsCarrierReview ? (decimal)PayableStatus.WAIT_CARRIER_REVIEW : (decimal)PayableStatus.WAIT_EXECUTE;
            CheckStatus(new decimal[] { curStatus });
            var currentStatus = AllStatus.First(q => q.STATUS == statusId);
            currentStatus.EXECUTE_BY = user.UserID;
            currentStatus.EXECUTE_DATE = DateTime.Now;
            _order.STATUS = statusId;
            _order.UPDATED_BY = user.UserID;
            _order.UPDATED_DATE = DateTime.Now;
            AutoFillModelData(_order);
            _repo.Update(_order);
            // The group id is the warehouse GID followed by PAYABLE_ID. If no warehouse is found,
            // the null-conditional gives null, and the concatenation leaves just the PAYABLE_ID.
            SaveConfirmMessage(_order.PAYABLE_ID, StandardPostEventCode.BILLING_PAYABLE_AUDIT.GetDescription(), CommonMethod.GetWh(_unity)?.WH_GID + _order.PAYABLE_ID);
            _operationLogProcessor.UdfLog(new UdfOperationInfo()
            {
                BussnessId = _order.PAYABLE_ID,
                OperationModule = OperationModule.PAYABLE,
                OperationLog = $@"#状态变更##原状态#:{oldStatus}#变更后状态#:{statusId}"
            });
            // The commit comes before SendMessage, so the background fee task starts only after
            // this change has been saved.
            UnitOfWorkWrap.Commit();
            SendMessage(_unity);
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="id"></param>
        public void Delete(string id)
        {
            // Deletion loads the order by id itself, so callers need no Init beforehand. It is
            // allowed only while the status is in _canDelectStatus.
            Init(id);
            CheckExist();

            CheckStatus();

            // Detail rows and this payable's status rows (INVOICE_TYPE "20") are removed before
            // the header. Everything is then committed together through _unitofWork, not
            // UnitOfWorkWrap.
            _repo.Delete<billing_payable_detail>(n=>n.PAYABLE_ID==_order.PAYABLE_ID);
            _repo.Delete<billing_invoice_status>(n => n.INVOICE_ID == _order.PAYABLE_ID && n.INVOICE_TYPE == "20");
            _unitofWork.DataContext.billing_payable.Remove(_order);
            _unitofWork.Commit(true);
        }
        /// <summary>
        /// 根据业务id和业务类型查询单据
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="businessType"></param>
        /// <returns></returns>
        public List<billing_payable> SearchByOrderIdAndBusinessType(string orderId, string businessType)
        {
            return _repo.GetByQuery<billing_payable>(n => n.BILLING_ORDER_ID == orderId && n.BILLING_BUSINESS_TYPE_SC == businessType);
        }
        /// <summary>
        /// This argument-free overload checks against _canDelectStatus. On failure the message
        /// names the order's BILLING_EXTERN_ORDER_ID rather than its status.
        /// </summary>
        private void CheckStatus()
        {
            if (!_canDelectStatus.Contains(_order.STATUS))
            {
                throw new BusinessException(string.Format(C.R("Billing_000015"), _order.BILLING_EXTERN_ORDER_ID));
            }
        }
        /// <summary>
        /// Writes the event log on a separate task. The task takes its warehouse from its own
        /// context, and the current user is read through LoginUser.
        /// </summary>
        public void SendMessage(List<string> ids)
        {
            MultiTaskFactory.RunTask(_unity, (taskUnity) =>
            {
                MessageTool.SaveEventLog("WMS", C.R("删除应付凭证"), string.Join(",", ids), this.LoginUser, UserContext.GetUserSessionID(),
                this.LoginUser.TTID, string.Empty, string.Empty, string.Empty, CommonMethod.GetWh(taskUnity));
            });
        }

        /// <summary>
        /// Every id gets its own result, which starts as "N" and becomes "Y" only if no exception
        /// is thrown; otherwise the exception message is stored. Each id commits on its own, so ids
        /// that succeed stay saved when later ones fail.
        /// </summary>
        public List<SyncResult> CarrierConfirm(List<string> ids)
        {
            List<SyncResult> resultList = new List<SyncResult>();
            foreach (var item in ids)
            {
                SyncResult result = new SyncResult() { DATA_ID = item, IS_OK = "N" };
                try
                {
                    CarrierConfirm(item);
                    result.IS_OK = "Y";
                }
                catch (Exception ex)
                {
                    result.ERROR_MSG = ex.Message;
                }
                resultList.Add(result);
            }
            return resultList;
        }
        /// <summary>
        /// Decides which statuses CarrierConfirm may start from. An order with INVOICE_TYPE "10"
        /// may start only from WAIT_EXECUTE; any other type may also start from NEED_MODIFY.
        /// </summary>
        private List<decimal> GetCarrierConfim(billing_payable order)
        {
            List<decimal> status = new List<decimal>();
            if (order.INVOICE_TYPE == "10")
            {
                status.Add((decimal)PayableStatus.WAIT_EXECUTE);
                return status;
            }
            status.Add((decimal)PayableStatus.WAIT_EXECUTE);
            status.Add((decimal)PayableStatus.NEED_MODIFY);
            return status;
        }
        /// <summary>
        /// Moves one order to WAIT_CARRIER_REVIEW. Unlike Confirm, it writes no confirm event
        /// message and starts no background fee task.
        /// </summary>
        private void CarrierConfirm(string id)
        {

            Init(id);
            CheckExist();
            decimal oldStatus = _order.STATUS;
            List<decimal> curStatus = GetCarrierConfim(_order);
            CheckStatus(curStatus.ToArray());
            decimal statusId = (decimal)PayableStatus.WAIT_CARRIER_REVIEW;
            Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO user = LoginUser;
            var currentStatus = AllStatus.First(q => q.STATUS == statusId);
            currentStatus.EXECUTE_BY = user.UserID;
            currentStatus.EXECUTE_DATE = DateTime.Now;
            _order.STATUS = statusId;
            _order.UPDATED_BY = user.UserID;
            _order.UPDATED_DATE = DateTime.Now;
            AutoFillModelData(_order);
            _repo.Update(_order);
            _operationLogProcessor.UdfLog(new UdfOperationInfo()
            {
                BussnessId = _order.PAYABLE_ID,
                OperationModule = OperationModule.PAYABLE,
                OperationLog = $@"#状态变更##原状态#:{oldStatus}#变更后状态#:{statusId}"
            });
            UnitOfWorkWrap.Commit();
        }

        /// <summary>
        /// Same per-id result pattern as CarrierConfirm; Init runs before every Confirm so each id
        /// is checked against its own rows.
        /// </summary>
        public List<SyncResult> Confirm(List<string> ids)
        {
            List<SyncResult> resultList = new List<SyncResult>();
            foreach (var item in ids)
            {
                SyncResult result = new SyncResult() { DATA_ID = item, IS_OK = "N" };
                try
                {
                    Init(item);
                    Confirm();
                    result.IS_OK = "Y";
                }
                catch (Exception ex)
                {
                    result.ERROR_MSG = ex.Message;
                }
                resultList.Add(result);
            }
            return resultList;
        }
        public List<SyncResult> ReverseConfirm(List<string> ids)
        {
            List<SyncResult> resultList = new List<SyncResult>();
            foreach (var item in ids)
            {
                SyncResult result = new SyncResult() { DATA_ID = item, IS_OK = "N" };
                try
                {
                    Init(item);
                    ReverseConfirm();
                    result.IS_OK = "Y";
                }
                catch (Exception ex)
                {
                    result.ERROR_MSG = ex.Message;
                }
                resultList.Add(result);
            }
            return resultList;
        }

        /// <summary>
        /// 是否物流复核
        /// </summary>
        public bool IsCarrierReview => CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10230");

        /// <summary>
        /// From WAIT_CARRIER_REVIEW the order always goes back to WAIT_EXECUTE. From EXECUTED it
        /// goes back to WAIT_CARRIER_REVIEW when carrier review is on, otherwise to WAIT_EXECUTE.
        /// </summary>
        private decimal GetReverseConfirmStatus()
        {
            if (_order.STATUS == (decimal)PayableStatus.WAIT_CARRIER_REVIEW)
            {
                return (decimal)PayableStatus.WAIT_EXECUTE;
            }
            if (!IsCarrierReview)
            {
                return (decimal)PayableStatus.WAIT_EXECUTE;
            }
            return (decimal)PayableStatus.WAIT_CARRIER_REVIEW;
        }
        /// <summary>
        /// A null row means the current status has no process step. The BusinessException names
        /// that status.
        /// </summary>
        private void CheckProcessExists(billing_invoice_status status)
        {
            if (status == null)
            {
                throw new BusinessException(C.R("没有此流程" + _setting.GetDetailName(_order.STATUS.ToString()) + ",请检查!"));
            }
        }
        public void ReverseConfirm()
        {
            CheckExist();
            decimal statusId = GetReverseConfirmStatus();
            var user = LoginUser;
            decimal oldStatus = _order.STATUS;
            // EXECUTED can always be reversed. WAIT_CARRIER_REVIEW can be reversed only while
            // carrier review is on.
            List<decimal> checkStatus = new List<decimal>() { (decimal)PayableStatus.EXECUTED };
            if (IsCarrierReview)
            {
                checkStatus.Add((decimal)PayableStatus.WAIT_CARRIER_REVIEW);
            }
            CheckStatus(checkStatus.ToArray());

            // Sent before anything changes, with the old status cast to int and IS_FORWARD false,
            // to mark this as a backward move.
            SendPreStandardBeginEventLog(_order, (int)_order.STATUS, false);

            // Clears the stamps on the row of the status being left, not the target.
            // FirstOrDefault plus CheckProcessExists reports a missing row as a business error.
            var currentStatus = AllStatus.FirstOrDefault(q => q.STATUS == _order.STATUS);
            CheckProcessExists(currentStatus);
            currentStatus.EXECUTE_BY = null;
            currentStatus.EXECUTE_DATE = null;

            _order.STATUS = statusId;
            _order.UPDATED_BY = user.UserID;
            _order.UPDATED_DATE = DateTime.Now;
            AutoFillModelData(_order);
            _repo.Update(_order);
            SaveConfirmMessage(_order.PAYABLE_ID, StandardPostEventCode.BILLING_POST_PAYABLE_CANCEL_AUDIT.GetDescription(), CommonMethod.GetWh(_unity)?.WH_GID + _order.PAYABLE_ID);
            _operationLogProcessor.UdfLog(new UdfOperationInfo()
            {
                BussnessId = _order.PAYABLE_ID,
                OperationModule = OperationModule.PAYABLE,
                OperationLog = $@"#状态变更##原状态#:{oldStatus}#变更后状态#:{statusId}"
            });
            UnitOfWorkWrap.Commit();
            SendMessage(_unity);
        }
        /// <summary>
        /// Adds the event log through UnitOfWorkWrap. Confirm and ReverseConfirm call Commit
        /// afterwards. The payload carries the payable id, the user's id and name, and the
        /// warehouse GID.
        /// </summary>
        private void SaveConfirmMessage(string payableId, string eventCode, string groupId = "")
        {
            string loginId = LoginUser.UserID;
            string name = LoginUser.UserName;
            UnitOfWorkWrap.Insert(mqTool.GenerateEventLog("WMS", C.R(eventCode),
                new { payableId, loginId, name, whGid = CommonMethod.GetWhGid(_unity) }, payableId, groupId),
                null);
        }
        /// <summary>
        /// Runs billService.RegetFeeAmt in the background with the codes 10 and 20 and the current
        /// order's billing order id and business type. This needs Init to have set both _order and
        /// billService.
        /// </summary>
        public void SendMessage(IWmsWorkContext unity)
        {
            new TaskContextWithWh(unity).RunAsync(task =>
            {
                billService.RegetFeeAmt(new List<decimal>() { 10, 20 }, _order.BILLING_ORDER_ID, _order.BILLING_BUSINESS_TYPE_SC, false);
            });
        }
        /// <summary>
        /// Registers the pre-event code before sending, then sends a BillingPayableMessageDTO keyed
        /// by PAYABLE_ID. The DTO carries warehouse, status, direction and the updating user.
        /// </summary>
        private void SendPreStandardBeginEventLog(billing_payable payable, int status, bool forward)
        {
            mqTool.RegisterStandardPreEventCode(StandardPreEventCode.BILLING_PRE_PAYABLE_AUDIT);
            string loginId = LoginUser.UserID;
            string name = LoginUser.UserName;
            mqTool.SendPreStandardBeginEventLog(new BillingPayableMessageDTO()
            {
                WH_ID = payable.WH_ID,
                PAYABLE_ID = payable.PAYABLE_ID,
                STATUS = status,
                IS_FORWARD = forward,
                UPDATED_BY = loginId,
                UPDATED_BY_NAME = name
            }, payable.PAYABLE_ID);
        }
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<billing_payable> Search(SearchParameters seachParameters)
        {
            // Paged search driven entirely by the caller's SearchParameters.
            return _repo.GetByPage<billing_payable>(seachParameters).ToList();
        }

        /// <summary>
        /// 查询应付明细
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<billing_payable_detail> QuerySearchDetails(QueryModel search)
        {
            // Applies the dynamic QueryModel filter to every payable detail row, without limiting
            // the query to the current order.
            return _repo.GetQueryableByQuery<billing_payable_detail>().Where(search).ToList();
        }
    }
}
