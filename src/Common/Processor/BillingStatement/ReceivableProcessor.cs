/*
 * Base class for the steps of a receivable billing statement workflow; each subclass fixes its
 * Step and can declare a partial step through HasPartStep. A caller first loads the statement with
 * SetData. A public operation then sets IsForward, validates with CheckExist and CheckOrderStatus,
 * and passes its actions to Save with UpdateOrder last. UpdateOrder recomputes the statement
 * amounts and moves STATEMENT_STATUS along the statement's status rows, which are ordered by
 * SEQ_NO. It marks the rows it passes Complete when going forward, or resets them to New when
 * going back. The status rows, the user and the status dictionary are each loaded lazily once per
 * processor instance.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.InoutMgmt;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.WCFService;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using DTO = SCM.WMS7.DTO;
using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.BillingStatement
{
    /// <summary>
    /// 单据基类
    /// </summary>
    public abstract partial class ReceivableProcessor : IReceivableProcessor
    {
        /// <summary>
        /// Work context from which the repository and the unit of work are resolved; the derived
        /// processors read it directly.
        /// </summary>
        protected IWmsWorkContext _unity;
        protected CrudRepositoryBase _repo;
        protected UnitOfWork<scmwmsContext> _unitofWork;
        protected BaseService _baseService;
        /// <summary>
        /// 单据完成步骤
        /// </summary>
        protected abstract int Step { get; }

        /// <summary>
        /// 描述
        /// </summary>
        protected abstract string Description { get; }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity"></param>
        public ReceivableProcessor(IWmsWorkContext unity)
        {
            _unity = unity;
            // Runs in the constructor so that _repo is ready before SetData(string) needs it.
            InitUnity();
        }

        /// <summary>
        /// Takes the repository, unit of work and base service of the work context.
        /// </summary>
        private void InitUnity()
        {
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _baseService = new BaseService();
        }

        /// <summary>
        /// 单据对象
        /// </summary>
        protected billing_rec_statement _order;

        public billing_rec_statement Order
        {
            get
            {
                return _order;
            }
        }

        /// <summary>
        /// 工作上下文
        /// </summary>
        public IWmsWorkContext WorkContext
        {
            get
            {
                return _unity;
            }
        }
        /// <summary>
        /// 通过单据编码初始化
        /// </summary>
        /// <param name="statementId"></param>
        /// <param name="needWorkUnit"></param>
        public void SetData(string statementId, bool needWorkUnit = false)
        {
            // The loaded statement is stored as returned; CheckExist is what rejects a null _order
            // before any step runs.
            var order = _repo.GetByID<billing_rec_statement>(statementId);
            SetData(order, needWorkUnit);
        }
        /// <summary>
        /// 通过单据对象初始化
        /// </summary>
        /// <param name="order"></param>
        /// <param name="needWorkUnit"></param>
        public void SetData(billing_rec_statement order, bool needWorkUnit = false)
        {
            // The needWorkUnit argument is stored so Save knows whether to run in a transaction.
            _order = order;
            _needWorkUnit = needWorkUnit;
        }

        /// <summary>
        /// 正向还是反向
        /// </summary>
        private bool _isForward;

        /// <summary>
        /// Each public operation sets this before its checks, because both CheckOrderStatus and
        /// UpdateOrder branch on it.
        /// </summary>
        protected bool IsForward { get => _isForward; set => _isForward = value; }

        /// <summary>
        /// 需要开启工作单元
        /// </summary>
        private bool _needWorkUnit;
        /// <summary>
        /// 保存事务
        /// </summary>
        /// <param name="saves"></param>
        protected void Save(params Action[] saves)
        {
            // With a work unit, every action is invoked and committed in turn inside one database
            // transaction, so an exception in a later action rolls back the commits of the earlier
            // ones. Without a work unit, each commit stands on its own, and a failure leaves the
            // earlier actions saved. Callers pass UpdateOrder last so that its queries see what
            // the earlier actions committed.
            if (_needWorkUnit)
            {
                using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        foreach (var save in saves)
                        {
                            save.Invoke();
                            _unitofWork.Commit(true);
                        }
                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        tran.Rollback();
                        throw ex;
                    }
                }
            }
            else
            {
                foreach (var save in saves)
                {
                    save.Invoke();
                    _unitofWork.Commit(true);
                }
            }
        }

        /// <summary>
        /// 更新单据状态
        /// </summary>
        public void UpdateOrder()
        {
            // Re-reads the statement and updates that instance, not _order. The status rows are
            // read in SEQ_NO order, which the Last and range logic below relies on.
            var order = _unity.Resolve<CrudRepository<billing_rec_statement>>().Get(n => n.STATEMENT_ID == _order.STATEMENT_ID, false);
            var all = _unity.Resolve<CrudRepository<billing_rec_statement_status>>().GetQueryableByQuery(n => n.ORDER_ID == _order.STATEMENT_ID, false).OrderBy(n => n.SEQ_NO).ToList();

            // On the New step the totals come from the detail rows. For example, details with
            // receivable amounts of 100 and 50 give RECEIVABLE, ACTUAL_RECEIPT and UNRECEIPTED
            // amounts of 150 each.
            if (Step == BillingRecStatementStatus.New)
            {
                var details = _unity.Resolve<CrudRepository<billing_rec_statement_detail>>().GetByQuery(n => n.STATEMENT_ID == _order.STATEMENT_ID, true, false);
                order.CONTRACT_AMOUNT = details.Sum(d => d.CONTRACT_AMOUNT);
                order.RECEIVABLE_AMOUNT = details.Sum(d => d.RECEIVABLE_AMOUNT);
                order.ACTUAL_RECEIPT_AMOUNT = order.RECEIVABLE_AMOUNT;
                order.UNRECEIPTED_AMOUNT = order.ACTUAL_RECEIPT_AMOUNT;
            }
            else if (Step == BillingRecStatementStatus.Recipient)
            {
                // On the Recipient step the received amount is the sum of every receipt left after
                // the action. For example, an actual amount of 150 with receipts of 60 leaves 90
                // unreceipted.
                var receipts = _unity.Resolve<CrudRepository<billing_statement_receipt>>().GetByQuery(n => n.STATEMENT_ID == _order.STATEMENT_ID, true, false);
                order.RECEIPTED_AMOUNT = receipts.Sum(d => d.RECEIPT_CHARGE);
                order.UNRECEIPTED_AMOUNT = order.ACTUAL_RECEIPT_AMOUNT - order.RECEIPTED_AMOUNT;
            }

            billing_rec_statement_status targetStatus = null;
            //如果当前单据的该步骤存在部分操作步骤，则判断目标状态是否为当前部分步骤
            var currentStatus = all.First(n => n.STATUS_ID == order.STATEMENT_STATUS);
            // PartRecipient is chosen only when something, but not everything, has been received.
            // With 150 actual, 90 unreceipted gives PartRecipient. Both 0 and 150 fall through to
            // the step's own status, or, going back, to an earlier status.
            if (this.HasPartStep && order.UNRECEIPTED_AMOUNT > decimal.Zero && order.UNRECEIPTED_AMOUNT != order.ACTUAL_RECEIPT_AMOUNT)
            {
                targetStatus = all.First(n => n.STATUS_ID == BillingRecStatementStatus.PartRecipient);
            }
            //否则判断目标状态是否为步骤的完成状态
            if (targetStatus == null)
            {
                var stepProcess = all.First(n => n.STATUS_ID == this.Step);
                if (IsForward)
                {
                    targetStatus = stepProcess;
                }
                else
                {
                    // Going back, the target is the last row before this step, skipping
                    // PartRecipient. Last throws if no such row exists.
                    targetStatus = all.Where(n => n.SEQ_NO.CompareTo(stepProcess.SEQ_NO) < 0 && n.STATUS_ID != BillingRecStatementStatus.PartRecipient).Last();
                }
            }

            //当前状态与目标状态不同时，更新两者之间的步骤
            if(currentStatus != targetStatus)
            {
                order.STATEMENT_STATUS = targetStatus.STATUS_ID;
              

                decimal endSN;
                decimal startSN;

                // The rows updated are those with SEQ_NO greater than the lower bound and at most
                // the higher one. For example, moving forward from seq 3 to seq 5 completes rows 4
                // and 5. Moving back from 5 to 3 resets rows 4 and 5, and row 3 is left as it was.
                if (currentStatus.SEQ_NO.CompareTo(targetStatus.SEQ_NO) > 0)
                {
                    startSN = targetStatus.SEQ_NO;
                    endSN = currentStatus.SEQ_NO;
                }
                else
                {
                    startSN = currentStatus.SEQ_NO;
                    endSN = targetStatus.SEQ_NO;
                }

                var statuses = all.Where(n => n.SEQ_NO.CompareTo(endSN) <= 0 && n.SEQ_NO.CompareTo(startSN) > 0).ToList();
                foreach (var status in statuses)
                {
                    if (IsForward)
                    {

                        status.PROCESS_STATUS = ProcessStatus.Complete;
                        status.EXECUTE_BY = User.UserID;
                    }
                    else
                    {
                        status.PROCESS_STATUS = ProcessStatus.New;
                        status.EXECUTE_BY = null;
                    }
                    status.EXECUTE_DATE = DateTime.Now;
                    CommonMethod.AutoFillModelData<billing_rec_statement_status>(status, _unity, true);
                }

            }
            // This also runs when the status is unchanged, for example when a second partial
            // receipt keeps PartRecipient while the amounts change.
            CommonMethod.AutoFillModelData<billing_rec_statement>(order, _unity, true);
        }

        /// <summary>
        /// 所有步骤
        /// </summary>
        protected List<billing_rec_statement_status> AllProcess
        {
            get
            {
                // Loaded once from _order.STATEMENT_ID, so SetData must come first. Changes to the
                // rows made after the first read are not reloaded into this list.
                if (_allProcess == null)
                {
                    _allProcess = GetProcesses();
                }
                return _allProcess;
            }
        }

        /// <summary>
        /// 是否有部分操作步骤
        /// </summary>
        protected virtual bool HasPartStep
        {
            get
            {
                // Defaults to no partial step. A subclass returns true when its step can stop at
                // PartRecipient.
                return false;
            }
        }


        /// <summary>
        /// 所有状态
        /// </summary>
        protected List<billing_rec_statement_status> _allProcess;

        /// <summary>The statement's steps in SEQ_NO order (as UpdateOrder reads them).</summary>
        private List<billing_rec_statement_status> GetProcesses()
        {
            return _unity.Resolve<CrudRepository<billing_rec_statement_status>>().GetQueryableByQuery(n => n.ORDER_ID == _order.STATEMENT_ID, false).OrderBy(n => n.SEQ_NO).ToList();
        }

        /// <summary>
        /// 当前用户
        /// </summary>
        public DTO_LOGIN_USER_INFO User
        {
            get
            {
                if (_user == null)
                {
                    // Read once from the session and reused for every status row this instance
                    // updates.
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        /// <summary>
        /// 当前单据操作用户
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// 系统代码
        /// </summary>
        Dictionary<string, string> _statusDic;
        /// <summary>
        /// 系统代码
        /// </summary>
        public Dictionary<string, string> StatusDic
        {
            get
            {
                if (_statusDic == null)
                {
                    // Loaded on first access and cached for the life of the processor.
                    _statusDic = CommonMethod.GetSysCodeDictonary("BillingRecStatementStatus", _unity);
                }
                return _statusDic;
            }
        }

        /// <summary>
        /// 验证是否存在
        /// </summary>
        protected void CheckExist()
        {
            // Every public operation calls this first, since the later checks dereference _order.
            if (_order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// 检查当前单据状态是否满足当前需求
        /// </summary>
        /// <param name="paras"></param>
        protected virtual void CheckOrderStatus(params int[] paras)
        {
            // A closed statement is rejected before the allowed statuses are checked.
            if (_order.STATEMENT_STATUS.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format("{0}," + C.R("Processor_BillingPayStatement_000004"), _order.STATEMENT_ID));
            }
            if (paras.Length > 0)
            {
                // If exactly one status is allowed, the message names that status, marks whether
                // this is an undo, and names this step. If several are allowed, a generic message
                // is used.
                if (!paras.Contains((int)_order.STATEMENT_STATUS)) //单据不是当前步骤执行所需的状态
                {
                    if (paras.Length == 1)
                    {
                        var syscodeSet = new SysCodeSetting(SysCodeSetting.BILLING_REC_STATEMENT_STATUS, _unity);
                        throw new BusinessException(string.Format("{0}," + C.R("Processor_BillingPayStatement_000005"),
                            _order.STATEMENT_ID,
                            syscodeSet.GetDetailName(paras.First().ToString()),
                            IsForward ? string.Empty : C.R("Processor_BillingPayStatement_000006"),
                            syscodeSet.GetDetailName(Step.ToString())));
                    }
                    else
                    {
                        throw new BusinessException(string.Format("{0}," + C.R("Processor_BillingPayStatement_000007"), _order.STATEMENT_ID));
                    }
                }
            }
            // The statement must have a status row for this processor's step.
            var currentProcess = AllProcess.FirstOrDefault(n => n.STATUS_ID == this.Step);
            if (currentProcess == null)
            {
                throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));
            }
            //获取上一步或下一步的状态
            billing_rec_statement_status otherProcess = null;
            string statusDesc = null;
            //若正向，上一步必须已完成
            if (IsForward)
            {
                // Going forward, an earlier step must already be Complete. Last throws if this
                // step is the first row.
                var previousProcesses = AllProcess.Where(n => n.SEQ_NO.CompareTo(currentProcess.SEQ_NO) < 0);
                if (HasPartStep)
                {
                    otherProcess = EnumerableExtensions.Get(previousProcesses, -2);
                }
                else
                {
                    otherProcess = previousProcesses.Last();
                }
                statusDesc = C.R("Processor_BillingPayStatement_000009");
                if (otherProcess.PROCESS_STATUS != ProcessStatus.Complete)
                {
                    throw new BusinessException(string.Format(statusDesc, C.R(otherProcess.STATUS_DESC), C.R(currentProcess.STATUS_DESC)));
                }
            }
            //若反向，下一步必须未执行
            else
            {
                // Going back, the statement must sit at this step. If the step has a partial
                // status, the row just before the step is also accepted, so a PartRecipient
                // statement can be cancelled.
                if (_order.STATEMENT_STATUS != Step)
                {
                    bool isPartStep = false;
                    if (HasPartStep)
                    {
                        otherProcess = AllProcess.Where(n => n.SEQ_NO.CompareTo(currentProcess.SEQ_NO) < 0).Last();
                        if (_order.STATEMENT_STATUS == otherProcess.STATUS_ID)
                        {
                            isPartStep = true;
                        }
                    }
                    if (!isPartStep)
                    {
                        throw new BusinessException(string.Format(C.R("Processor_BillingPayStatement_000010"), C.R(currentProcess.STATUS_DESC)));
                    }
                }
                // Because AllProcess is in SEQ_NO order, this finds the row immediately after the
                // step, and that row must still be New.
                otherProcess = AllProcess.FirstOrDefault(n => n.SEQ_NO.CompareTo(currentProcess.SEQ_NO) > 0);
                statusDesc = C.R("Processor_BillingPayStatement_000011");
                if (otherProcess.PROCESS_STATUS != ProcessStatus.New)
                {
                    throw new BusinessException(string.Format(statusDesc, C.R(otherProcess.STATUS_DESC), C.R(currentProcess.STATUS_DESC)));
                }
            }
        }

        /// <summary>
        /// 某步骤是否存在
        /// </summary>
        /// <param name="step"></param>
        protected bool IsExistStep(int step)
        {
            if (AllProcess.FirstOrDefault(n => n.STATUS_ID == step) != null)
            {
                return true;
            }
            return false;
        }
    }
}
