/*
 * Base class for the steps of a payment statement's workflow. Each subclass names one status step
 * (Step) and sets IsForward. It validates with CheckExist and CheckOrderStatus, then hands its
 * changes plus UpdateOrder to Save. Callers construct it with a work context, then call SetData
 * before any operation, because every check and query reads _order. UpdateOrder reloads the
 * statement and recalculates its amounts for the New and Payment steps. It then moves
 * STATEMENT_STATUS forward or back along the statement's status rows ordered by SEQ_NO, and marks
 * the rows it passes over as complete or new.
 */
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Processor.BillingPayStatement;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Domain;
using FENLARIA.CDP.WMS7;
using FENLARIA.WMS7.DTO;
using FENLARIA.WMS7.DTO.Enum;
using FENLARIA.WMS7.Model.Models;
using FENLARIA.WMS7.Service;
using System;
using System.Collections.Generic;

using System.Linq;
using System.ServiceModel;
using Quantum.FrameWorkCore.ExceptionEx;
using FENLARIA.WMS7.DTO._System;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;


namespace FENLARIA.WMS7.Service.Common.Processor.BillingPayStatement
{
    public abstract partial class PaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Work context from which every repository, service and message tool used here is
        /// resolved.
        /// </summary>
        protected IWmsWorkContext _unity;
        protected CrudRepositoryBase _repo;
        protected UnitOfWork<scmwmsContext> _unitofWork;
        protected BaseService _baseService;
        /// <summary>
        /// Statement being processed. It is null until SetData runs, and CheckExist rejects that
        /// case.
        /// </summary>
        protected billing_pay_statement _order;
        /// <summary>
        /// Lazy cache behind AllProcess. Once loaded it is not refreshed, so it reflects the status
        /// rows as they were at first use.
        /// </summary>
        protected List<billing_pay_statement_status> _allProcess;
        /// <summary>
        /// Direction of the current operation: true moves the statement to Step, false moves it
        /// back before Step. Subclasses set it before calling CheckOrderStatus or UpdateOrder,
        /// because both branch on it.
        /// </summary>
        bool _isForward;
        /// <summary>
        /// When true, Save wraps all of its actions in one database transaction.
        /// </summary>
        bool _needWorkUnit;
        DTO_LOGIN_USER_INFO _user;

        /// <summary>
        /// 步骤状态
        /// </summary>
        protected abstract int Step { get; }

        /// <summary>
        /// 操作描述
        /// </summary>
        protected abstract string Description { get; }

        /// <summary>
        /// Resolves the dependencies at construction, so _repo is ready for SetData(string).
        /// </summary>
        public PaymentProcessor(IWmsWorkContext unity)
        {
            _unity = unity;
            InitUnity();
        }

        public IWmsWorkContext WorkContext
        {
            get { return _unity; }
        }

        public billing_pay_statement Order
        {
            get { return _order; }
        }

        /// <summary>
        /// Loads the statement by id and hands it to the overload below.
        /// </summary>
        public void SetData(string statementId, bool needWorkUnit = false)
        {
            SetData(_repo.GetByID<billing_pay_statement>(statementId), needWorkUnit);
        }

        public void SetData(billing_pay_statement order, bool needWorkUnit = false)
        {
            _order = order;
            // Turns on the transactional path in Save.
            _needWorkUnit = true;
        }

        protected bool IsForward
        {
            get { return _isForward; }
            set { _isForward = value; }
        }

        /// <summary>
        /// Runs each action and commits the unit of work after it, so a later action such as
        /// UpdateOrder can query rows that an earlier one wrote, for example a new payment included
        /// in the sum. With _needWorkUnit, the whole sequence sits in one database transaction: any
        /// exception rolls back every action and is rethrown. Without it, actions already committed
        /// stay committed when a later one fails.
        /// </summary>
        protected void Save(params Action[] saves)
        {
            if (_needWorkUnit)
            {
                using (var dbctx = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        foreach (var save in saves)
                        {
                            save();
                            _unitofWork.Commit();
                        }

                        dbctx.Commit();
                    }
                    catch (Exception e)
                    {
                        dbctx.Rollback();
                        throw e;
                    }
                }
            }
            else
            {
                foreach (var save in saves)
                {
                    save();
                    _unitofWork.Commit();
                }
            }
        }

        public void UpdateOrder()
        {
            // Reloads the statement from the repository rather than using _order. Its status rows
            // are read sorted by SEQ_NO, so First, Last and the range below follow workflow order.
            var order = _unity.Resolve<CrudRepository<billing_pay_statement>>().Get(n => n.STATEMENT_ID == _order.STATEMENT_ID, false);

            var allProcesses = _unity.Resolve<CrudRepository<billing_pay_statement_status>>().GetQueryableByQuery(n => n.ORDER_ID == _order.STATEMENT_ID, false).OrderBy(n => n.SEQ_NO).ToList();

            // Only the New and Payment steps recalculate amounts; other steps only change status.
            // At New, the actual and unpaid amounts both start at the detail total: details of 600
            // and 400 give payable 1000, actual 1000 and unpaid 1000.
            if (Step == BillingPayStatementStatus.New)
            {
                var orderDetails = _unity.Resolve<CrudRepository<billing_pay_statement_detail>>().GetByQuery(n => n.STATEMENT_ID == _order.STATEMENT_ID);

                order.CONTRACT_AMOUNT = orderDetails.Sum(d => d.CONTRACT_AMOUNT);
                order.PAYABLE_AMOUNT = orderDetails.Sum(d => d.PAYABLE_AMOUNT);
                order.ACTUAL_PAYMENT_AMOUNT = order.PAYABLE_AMOUNT;
                order.UNPAYMENTED_AMOUNT = order.ACTUAL_PAYMENT_AMOUNT;
            }
            else if (Step == BillingPayStatementStatus.Payment)
            {
                // Paid is the sum of all payment rows for the statement, so adding or deleting a
                // row before this runs is reflected. For example, actual 1000 with payments of 300
                // and 200 gives paid 500 and unpaid 500.
                var receipts = _unity.Resolve<CrudRepository<billing_statement_payment>>().GetByQuery(n => n.STATEMENT_ID == _order.STATEMENT_ID);

                order.PAYMENTED_AMOUNT = receipts.Sum(d => d.PAYMENT_CHARGE);
                order.UNPAYMENTED_AMOUNT = order.ACTUAL_PAYMENT_AMOUNT - order.PAYMENTED_AMOUNT;
            }

            //更新状态
            billing_pay_statement_status currentProcess = null;

            // Row for the status the statement holds now; First throws if that status has no row.
            billing_pay_statement_status statusProcess = allProcesses.First(n => n.STATUS_ID == order.STATEMENT_STATUS);

            if (HasPartStep)
            {
                // A partly paid statement goes to PartPayment whatever the direction. Unpaid 500
                // of 1000 qualifies, while unpaid 0 (fully paid) or unpaid 1000 (nothing paid)
                // falls through to the normal step choice.
                if (order.UNPAYMENTED_AMOUNT > 0
                    && order.UNPAYMENTED_AMOUNT != order.ACTUAL_PAYMENT_AMOUNT)
                {
                    currentProcess = allProcesses.First(n => n.STATUS_ID == BillingPayStatementStatus.PartPayment);
                }
            }
            if (currentProcess == null)
            {
                var stepProcess = allProcesses.First(n => n.STATUS_ID == Step);
                // Forward lands on Step itself. Backward lands on the last row before Step,
                // skipping PartPayment.
                if (IsForward)
                {
                    currentProcess = stepProcess;
                }
                else
                {
                    currentProcess = allProcesses.Where(n => n.SEQ_NO.CompareTo(stepProcess.SEQ_NO) < 0
                                                                && n.STATUS_ID != BillingPayStatementStatus.PartPayment).Last();
                }
            }

            // Both rows come from the same list, so comparing references compares statuses. Rows
            // after the lower SEQ_NO, up to and including the higher one, are updated: moving from
            // 20 to 40 touches 30 and 40, and moving back from 40 to 20 touches the same two rows.
            if (statusProcess != currentProcess)
            {
                order.STATEMENT_STATUS = currentProcess.STATUS_ID;

                decimal startSeqNo = 0;
                decimal endSeqNo = 0;
                if (statusProcess.SEQ_NO.CompareTo(currentProcess.SEQ_NO) > 0)
                {
                    startSeqNo = currentProcess.SEQ_NO;
                    endSeqNo = statusProcess.SEQ_NO;
                }
                else
                {
                    startSeqNo = statusProcess.SEQ_NO;
                    endSeqNo = currentProcess.SEQ_NO;
                }

                var subProcesses = allProcesses.Where(n => n.SEQ_NO.CompareTo(endSeqNo) <= 0
                                                     && n.SEQ_NO.CompareTo(startSeqNo) > 0).ToList();

                foreach (var sub in subProcesses)
                {
                    // Forward records who completed each step; backward resets the step to New and
                    // clears the executor. Both stamp the current time.
                    if (IsForward)
                    {
                        sub.PROCESS_STATUS = ProcessStatus.Complete;
                        sub.EXECUTE_BY = this.User.UserID;
                    }
                    else
                    {
                        sub.PROCESS_STATUS = ProcessStatus.New;
                        sub.EXECUTE_BY = null;
                    }
                    sub.EXECUTE_DATE = DateTime.Now;

                    CommonMethod.AutoFillModelData(sub, _unity);
                }
            }

            CommonMethod.AutoFillModelData(order, _unity);

            // Only a statement that ends at Submit posts the event, so cancelling a submit does
            // not post one.
            if (order.STATEMENT_STATUS == BillingPayStatementStatus.Submit)
            {
                this.SaveMessage(order);
            }
        }

        /// <summary>
        /// Lazily loads and caches the status rows for _order, so SetData must have run first.
        /// </summary>
        protected List<billing_pay_statement_status> AllProcess
        {
            get
            {
                if (_allProcess == null)
                {
                    _allProcess = GetProcesses();
                }

                return _allProcess;
            }
        }

        /// <summary>
        /// Subclasses whose step can stop halfway return true, which enables the PartPayment
        /// handling in UpdateOrder and CheckOrderStatus.
        /// </summary>
        protected virtual bool HasPartStep
        {
            get { return false; }
        }

        /// <summary>The statement's steps in SEQ_NO order (as UpdateOrder reads them).</summary>
        private List<billing_pay_statement_status> GetProcesses()
        {
            return _unity.Resolve<CrudRepository<billing_pay_statement_status>>().GetQueryableByQuery(n => n.ORDER_ID == _order.STATEMENT_ID, false).OrderBy(n => n.SEQ_NO).ToList();
        }

        /// <summary>Posts the submitted statement (id and warehouse) as an event named after this step.</summary>
        private void SaveMessage(billing_pay_statement order)
        {
            _unity.Resolve<SCM.WMS7.Service.Tools.MessageTool>().SaveUdfPostEventLog(Description, new SCM.WMS7.DTO.Edit.BillingPayStatementEditDTO { STATEMENT_ID = order.STATEMENT_ID, WH_ID = CommonMethod.GetWhGid(_unity) }, order.STATEMENT_ID);
        }

        /// <summary>
        /// Logged-in user, fetched once per instance and then reused.
        /// </summary>
        public DTO_LOGIN_USER_INFO User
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
        /// 验证是否存在订单
        /// </summary>
        protected void CheckExist()
        {
            // Each operation calls this first, because the later checks dereference _order.
            if (_order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));//未查询到订单！
            }
        }

        /// <summary>
        /// 验证订单是否可以操作
        /// </summary>
        protected virtual void CheckOrderStatus(params int[] paras)
        {
            // A closed statement is rejected before any other rule. When paras is given, the
            // current status must be one of them: a single allowed status gets a message naming it
            // and the operation, and several get a generic message. An empty paras skips that
            // test.
            if (_order.STATEMENT_STATUS.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format("{0}," + C.R("Processor_BillingPayStatement_000004"), _order.STATEMENT_ID));//已经关闭的付款单不能操作！
            }
            if (paras.Length > 0 && !paras.Contains(_order.STATEMENT_STATUS))
            {
                if (paras.Length == 1)
                {
                    var sysCodeSetting = new SysCodeSetting(SysCodeSetting.BILLING_PAY_STATEMENT_STATUS, _unity);
                    throw new BusinessException(string.Format("{0}," + C.R("Processor_BillingPayStatement_000005"), _order.STATEMENT_ID, sysCodeSetting.GetDetailName(paras.First().ToString()), IsForward ? "" : C.R("Processor_BillingPayStatement_000006"), sysCodeSetting.GetDetailName(Step.ToString())));//只有“{1}”状态的付款单才能执行{2}{3}和作废操作！
                }
                throw new BusinessException(string.Format("{0}," + C.R("Processor_BillingPayStatement_000007"), _order.STATEMENT_ID));//不支持指定状态的订单操作！
            }
            // Step must have a status row for this statement, because both direction checks find
            // neighbouring rows by its SEQ_NO.
            var currentProcess = AllProcess.FirstOrDefault(n => n.STATUS_ID == Step);
            if (currentProcess == null)
            {
                throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));//请先定义状态！
            }
            string tip = null;
            billing_pay_statement_status process = null;
            // Forward: the step before this one must already be Complete. With a part step, that
            // row is picked by Get(-2) from the earlier rows instead of by Last.
            if (IsForward)//正向
            {
                var processes = AllProcess.Where(n => n.SEQ_NO.CompareTo(currentProcess.SEQ_NO) < 0);
                if (HasPartStep)
                {
                    process = processes.Get(-2);
                }
                else
                {
                    process = processes.Last();
                }
                tip = C.R("Processor_BillingPayStatement_000009");//请先执行 "{0}" ，再进行 "{1}" 操作！
                if (process.PROCESS_STATUS != ProcessStatus.Complete)
                {
                    throw new BusinessException(string.Format(tip, C.R(process.STATUS_DESC), C.R(currentProcess.STATUS_DESC)));
                }
            }
            else //反向
            {
                // Backward: the statement must be at Step, or, with a part step, at the row just
                // before Step. Either way, the row after Step must still be New, so a later step
                // has to be undone first.
                if (_order.STATEMENT_STATUS != Step)
                {
                    bool hasPartStep = false;
                    if (HasPartStep)
                    {
                        //分批付款的情况下，这里需要额外判断
                        process = AllProcess.Where(n => n.SEQ_NO.CompareTo(currentProcess.SEQ_NO) < 0).Last();
                        if (_order.STATEMENT_STATUS == process.STATUS_ID)
                        {
                            hasPartStep = true;
                        }
                    }
                    if (!hasPartStep)
                    {
                        throw new BusinessException(string.Format(C.R("Processor_BillingPayStatement_000010"), C.R(currentProcess.STATUS_DESC)));//当前状态必须为 "{0}"，才能进行操作！
                    }
                }
                process = AllProcess.FirstOrDefault(n => n.SEQ_NO.CompareTo(currentProcess.SEQ_NO) > 0);
                tip = C.R("Processor_BillingPayStatement_000011");//已经执行 "{0}" ，不能再执行 "{1}" ！
                if (process.PROCESS_STATUS != ProcessStatus.New)
                {
                    throw new BusinessException(string.Format(tip, C.R(process.STATUS_DESC), C.R(currentProcess.STATUS_DESC)));
                }
            }
        }

        /// <summary>
        /// True when the statement has a status row for the given status id.
        /// </summary>
        protected bool IsExistStep(int step)
        {
            if (AllProcess.FirstOrDefault(n => n.STATUS_ID == step) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _baseService = _unity.Resolve<BaseService>();
        }
    }
}
