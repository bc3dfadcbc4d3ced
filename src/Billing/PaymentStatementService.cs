/*
 * Manages payment statements (billing_pay_statement) together with their lines, their
 * status-process rows, and their links to payable vouchers (billing_payable). Each create, edit or
 * delete entry point first loads the header into the shared _order field. It then checks that the
 * header exists and is still in New status, changes rows through _repo, and commits through the
 * shared unit of work, mostly inside an explicit database transaction. After any line change,
 * UpdateOrderAmount re-sums the header totals from the stored lines and UpdateBillingPayable links
 * or unlinks the payables. Batch operations return one SyncResult per ID instead of throwing.
 * Submit, approve and close transitions are handed to processors resolved from the work context.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.IOC;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.ClassEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.SCE;
using SCM.WMS7.DTO.TransactionObj;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Billing;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Billing
{
    /// <summary>
    /// 付款单
    /// </summary>
    public partial class PaymentStatementService : IPaymentStatementService, IAppService
    {
        /// <summary>
        /// The service's dependencies are resolved once by InitUnity in the constructor and are
        /// shared by every method of the instance.
        /// </summary>
        private UdfMethod _udfmethod;
        private IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private BaseService _baseService;
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Current statement header shared by the private helpers. Each public operation overwrites
        /// it before calling CheckExist, CheckOrderStatus, UpdateOrderAmount, UpdateBillingPayable
        /// or CheckPayableConsistency, and all of these read it. A helper called before it is set
        /// works on whatever statement the previous call left behind.
        /// </summary>
        private billing_pay_statement _order;
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Header fields that CheckPayable copies from the first payable. Only a copied field is
        /// then checked by CheckPayableConsistency. A field left out of this list stays empty on
        /// the transient header, so its consistency check is skipped.
        /// </summary>
        private static readonly string[] requiredReceiveField = new string[] {
            nameof(billing_pay_statement.CONTRACT_TYPE), // 合同类型
            nameof(billing_pay_statement.BILLING_OBJECT_ID), // 对象ID
            nameof(billing_pay_statement.PAYABLE_STATUS), // 凭证状态
        };
        /// <summary>
        /// Fetched from the user context on first use and then cached for the lifetime of this
        /// service instance.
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
        /// InitUnity must run here, because every other member uses _repo or _unitofWork, and those
        /// are resolved there.
        /// </summary>
        public PaymentStatementService(IWmsWorkContext unity)
        {
            _unity = unity;
            InitUnity();
        }

        /// <summary>
        /// Used only by UpdateUdf for its commit. The other operations commit through _unitofWork.
        /// </summary>
        UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;
        public UnitOfWork<scmwmsContext> UnitOfWork => _unitofWork;

        /**
         * 创建付款单
        */
        public string Create(BillingPayStatementEditDTO dto)
        {
            // Only BILLING_OBJECT_NAME is required here; an empty name throws before anything is
            // mapped or inserted.
            CheckObjectId(dto);
            billing_pay_statement order = WmsAutoMapper.Mapper.Map<BillingPayStatementEditDTO, billing_pay_statement>(dto);
            // The number comes from the shared sequence generator. SetDefaultFields then forces
            // STATEMENT_STATUS to New, whatever status the DTO carried.
            order.STATEMENT_ID = GenerateId();
            SetDefaultFields(order);

            _repo.Insert<billing_pay_statement>(order);
            // Remembered as the current header. The two-argument Create still reloads the header
            // by ID when it adds lines.
            _order = order;

            // 操作状态改变
            SysCodeSetting syscodesetting = new SysCodeSetting(SysCodeSetting.BILLING_PAY_STATEMENT_STATUS, _unity);
            // One process row is written for each active code of the statement-status code
            // setting. The row whose status equals New is stamped as executed now by the current
            // user and marked Complete. Every other row stays ProcessStatus.New as a pending step
            // for later transitions.
            foreach (sys_code_detail detail in syscodesetting.Details.Where(w => w.IS_ACTIVE == "Y").ToList())
            {
                billing_pay_statement_status process = new billing_pay_statement_status()
                {
                    GUID = CommonMethod.GenerateGUID(),
                    ORDER_ID = order.STATEMENT_ID,
                    SEQ_NO = detail.SEQ_NO,
                    STATUS_ID = Convert.ToInt32(detail.SYS_CODE),
                    STATUS_DESC = detail.SYS_CODE_DESCR_CH,
                    PROCESS_STATUS = ProcessStatus.New
                };
                if (process.STATUS_ID == BillingPayStatementStatus.New)
                {
                    process.EXECUTE_DATE = DateTime.Now;
                    process.EXECUTE_BY = User.UserID;
                    process.PROCESS_STATUS = ProcessStatus.Complete;
                }
                CommonMethod.AutoFillModelData(process, _unity, true, true);
                _repo.Insert(process);
            }

            // The DTO's user-defined fields are saved against the new order before the single
            // commit below, so the header, the process rows and those fields are persisted by the
            // same commit.
            _unity.CR<UdfMethod>(_udfmethod)
                .SaveUdfData<billing_pay_statement, BillingPayStatementEditDTO>(order, dto, _unity.CR<UnitOfWork<scmwmsContext>>(_unitofWork).DataContext);
            _unitofWork.Commit(true);

            return order.STATEMENT_ID;
        }
        /**
         * 创建付款单，包含明细
        */
        public string Create(BillingPayStatementEditDTO dto, List<BillingPayStatementDetailEditDTO> detailDtos)
        {
            // The outer transaction spans both the header Create, which commits on its own, and
            // the line creation. If line validation fails, for example because a payable is
            // missing or in the wrong status, the already committed header is rolled back as well.
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            string statementId = null;
            try
            {
                statementId = Create(dto);
                foreach (var detailDto in detailDtos)
                {
                    // The line Create reads the statement ID from the first DTO only, so every
                    // line is stamped with the new ID before the call.
                    detailDto.STATEMENT_ID = statementId;
                }
                // Passing false keeps the line Create from opening a second transaction inside the
                // one opened above.
                Create(detailDtos, false);
                tran.Commit();
            }
            catch (Exception ex)
            {
                tran.Rollback();
                throw ex;
            }
            finally
            {
                tran?.Dispose();
            }
            return statementId;
        }
        /// <summary>
        /// Runs each action and commits after each one. With needWorkUnit, all of them share one
        /// transaction, so a failure in a later action rolls back the commits of the earlier ones.
        /// Without it, the actions that already ran stay committed when a later one throws.
        /// </summary>
        public void Save(bool needWorkUnit, params Action[] saves)
        {
            if (needWorkUnit)
            {
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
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
        /// Only a statement that exists and is still New can be edited.
        /// </summary>
        public void Edit(BillingPayStatementEditDTO dto)
        {
            _order = GetOrder(dto.STATEMENT_ID);
            CheckExist();
            CheckOrderStatus();

            // The totals and PAYABLE_STATUS are derived from the lines and from the linked
            // payables, so their stored values are copied onto the DTO first; a client-sent value
            // therefore cannot overwrite them in the mapping below.
            SCM.WMS7.DTO.AutoMapper.Extend(dto, _order, includeFields: new string[] {
                nameof(billing_pay_statement.PAYABLE_STATUS),
                nameof(billing_pay_statement.TOTAL_ORIGINAL_AMOUNT),
                nameof(billing_pay_statement.TOTAL_TAX_AMOUNT),
                nameof(billing_pay_statement.CONTRACT_AMOUNT),
                nameof(billing_pay_statement.PAYABLE_AMOUNT),
                nameof(billing_pay_statement.ACTUAL_PAYMENT_AMOUNT),
                nameof(billing_pay_statement.PAYMENTED_AMOUNT),
                nameof(billing_pay_statement.UNPAYMENTED_AMOUNT),
            });
            // The DTO is mapped onto the loaded entity, so the changes are applied to the row that
            // is already tracked and saved by the commit below.
            _order = WmsAutoMapper.Mapper.Map(dto, _order);
            // Status is reset to New, which the check above already guarantees, and the audit
            // fields are refilled.
            SetDefaultFields(_order);
            _unity.CR<UdfMethod>(_udfmethod)
                .SaveUdfData<billing_pay_statement, BillingPayStatementEditDTO>(_order, dto, _unity.CR<UnitOfWork<scmwmsContext>>(_unitofWork).DataContext);

            _unitofWork.Commit(true);
        }

        public List<SyncResult> Delete(List<string> statementIds)
        {
            List<SyncResult> syncs = new List<SyncResult>();
            // Each ID is handled on its own. A failure for one ID is turned into an IS_OK "N"
            // result with the exception message, and the loop moves on to the next ID.
            foreach (string statementId in statementIds)
            {
                try
                {
                    _order = GetOrder(statementId);
                    CheckExist();
                    CheckOrderStatus();
                    // The lines are read before the rows are removed, because their payable IDs
                    // are needed afterwards to release those payables.
                    var list = GetDetails(_order.STATEMENT_ID);
                    using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            // Removes, for this statement ID, the header row, all its lines and
                            // all its status-process rows. Each table is matched on the column
                            // given in the map.
                            CommonMethod.Delete(_unity, new Dictionary<Type, string>()
                            {
                                { typeof(billing_pay_statement), nameof(billing_pay_statement.STATEMENT_ID) },
                                { typeof(billing_pay_statement_detail), nameof(billing_pay_statement_detail.STATEMENT_ID) },
                                { typeof(billing_pay_statement_status), nameof(billing_pay_statement_status.ORDER_ID) }
                            }, statementId);

                            // A statement without lines has no payables to release, so the totals
                            // and the payable update are skipped.
                            if (list.Count > 0)
                            {
                                UpdateOrderAmount();
                                // Passing false unlinks the payables. Each one returns to the
                                // status recorded on the header in PAYABLE_STATUS.
                                UpdateBillingPayable(list.Select(n => n.PAYABLE_ID).ToList(), false);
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
                    syncs.Add(new SyncResult()
                    {
                        DATA_ID = statementId,
                        IS_OK = "Y",
                    });
                }
                catch (Exception ex)
                {
                    syncs.Add(new SyncResult()
                    {
                        DATA_ID = statementId,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return syncs;
        }

        /// <summary>
        /// 审核: each statement goes through the approval processor on its own; a failure is
        /// recorded as IS_OK "N" with its message and the other IDs are still attempted.
        /// </summary>
        public List<SyncResult> Approved(List<string> statementIds)
        {
            return ForEachStatement(statementIds, statementId =>
            {
                // A new processor is resolved for every ID, so no state is carried from one
                // statement to the next.
                var processor = _unity.Resolve<Common.Processor.BillingPayStatement.ApprovedProcessor>();
                processor.SetData(statementId);
                processor.Exceute();
            });
        }

        /// <summary>
        /// 取消审核
        /// </summary>
        public List<SyncResult> CancelApproved(List<string> statementIds)
        {
            return ForEachStatement(statementIds, statementId =>
            {
                var processor = _unity.Resolve<Common.Processor.BillingPayStatement.IApprovedProcessor>();
                processor.SetData(statementId);
                processor.Cancel();
            });
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public List<SyncResult> Closed(List<string> statementIds)
        {
            return ForEachStatement(statementIds, statementId =>
            {
                var processor = _unity.Resolve<Common.Processor.BillingPayStatement.ClosedProcessor>();
                processor.SetData(statementId);
                processor.Exceute();
            });
        }

        /// <summary>
        /// 提交: the submit processor only moves the status, so the change is committed here.
        /// </summary>
        public List<SyncResult> Submit(List<string> statementIds)
        {
            return ForEachStatement(statementIds, statementId =>
            {
                var processor = _unity.Resolve<global::FENLARIA.WMS7.Service.Common.Processor.BillingPayStatement.SubmitProcessor>();
                processor.SetData(statementId);
                processor.Exceute();
                _unitofWork.Commit();
            });
        }

        /// <summary>
        /// 取消提交
        /// </summary>
        public List<SyncResult> CancelSubmit(List<string> statementIds)
        {
            return ForEachStatement(statementIds, statementId =>
            {
                var processor = _unity.Resolve<global::FENLARIA.WMS7.Service.Common.Processor.BillingPayStatement.SubmitProcessor>();
                processor.SetData(statementId);
                processor.Cancel();
            });
        }

        /// <summary>
        /// Runs the action for each ID and records Y, or N with the exception message. Example: for
        /// IDs A, B and C where B throws, the result is A Y, then B N with the message, then C Y.
        /// No transaction is opened here; persistence is left to the action.
        /// </summary>
        private static List<SyncResult> ForEachStatement(List<string> statementIds, Action<string> process)
        {
            var syncs = new List<SyncResult>();
            foreach (string statementId in statementIds)
            {
                try
                {
                    process(statementId);
                    syncs.Add(new SyncResult() { DATA_ID = statementId, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    syncs.Add(new SyncResult() { DATA_ID = statementId, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return syncs;
        }

        /// <summary>
        /// The public entry wraps the line insert, the total update and the payable linking in its
        /// own transaction.
        /// </summary>
        public void Create(List<BillingPayStatementDetailEditDTO> dtos)
        {
            Create(dtos, true);
        }
        private void Create(List<BillingPayStatementDetailEditDTO> dtos, bool needUnitWork)
        {
            // A null or empty list returns without touching the database.
            if (dtos == null || dtos.Count == 0)
            {
                return;
            }
            // All lines are treated as belonging to the statement of the first DTO. Any other
            // STATEMENT_ID in the list is overwritten further down with this header's ID.
            string statementId = dtos.First().STATEMENT_ID;
            _order = GetOrder(statementId);
            CheckExist();
            CheckOrderStatus();
            // 校验计费凭证
            var payableIds = dtos.Select(n => n.PAYABLE_ID).ToList();
            // Every payable must exist and have status 20 or 30. If the same payable ID appears
            // twice, the query returns fewer rows than IDs, so the existence check throws.
            var payables = GetPayable(payableIds);
            CheckPayableExist(payableIds, payables);
            CheckPayableStatus(payables);
            // A statement without a payable status takes it from its first payables, so that the
            // status can be restored when the lines are removed.
            if (string.IsNullOrEmpty(_order.PAYABLE_STATUS))
            {
                _order.PAYABLE_STATUS = payables.First().STATUS.ToString();
            }
            // Every field set on the header must match a single value shared by all the payables,
            // for example one contract type and one billing object.
            CheckPayableConsistency(payables);

            // 获取当前的最大ID
            decimal lineId = 0;
            var maxList = GetDetails(statementId);
            if (maxList.Count > 0)
            {
                lineId = maxList.Max(n => n.LINE_ID);
            }
            foreach (var dto in dtos)
            {
                billing_pay_statement_detail detail = WmsAutoMapper.Mapper.Map<BillingPayStatementDetailEditDTO, billing_pay_statement_detail>(dto);
                detail.STATEMENT_ID = _order.STATEMENT_ID;
                detail.LINE_ID = ++lineId;
                // The actual payment starts equal to the payable amount. Editing the line can
                // change it later.
                detail.ACTUAL_PAYMENT_AMOUNT = detail.PAYABLE_AMOUNT;
                CommonMethod.AutoFillModelData(detail, _unity, true, true);
                _repo.Insert(detail);
            }

            // The first commit writes the new lines, so that UpdateOrderAmount's query sees them
            // when it sums. The second commit saves the new totals and the linked payables.
            Action action = () =>
            {
                _unitofWork.Commit(true);
                UpdateOrderAmount();
                UpdateBillingPayable(payableIds, true);
                _unitofWork.Commit(true);
            };

            if (needUnitWork)
            {
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        action.Invoke();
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
                action.Invoke();
            }
        }
        /// <summary>
        /// Only a line of a statement that exists and is still New can be edited.
        /// </summary>
        public void Edit(BillingPayStatementDetailEditDTO dto)
        {
            _order = GetOrder(dto.STATEMENT_ID);
            CheckExist();
            CheckOrderStatus();

            // Looks up the single line by statement and line number. If it is gone, the edit stops
            // with the same "deleted, please refresh" message used for a missing header.
            billing_pay_statement_detail detail = GetDetails(dto.STATEMENT_ID, new List<decimal> { dto.LINE_ID }).FirstOrDefault();
            if (detail == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018")/*该数据以被删除，请刷新界面查看*/);
            }
            // The line amounts are copied from the stored line onto the DTO first, so an edit
            // cannot change the figures copied from the payable. The other fields, such as
            // ACTUAL_PAYMENT_AMOUNT, can still change.
            SCM.WMS7.DTO.AutoMapper.Extend(dto, detail, includeFields: new string[] {
                nameof(billing_pay_statement_detail.ORIGINAL_AMOUNT),
                nameof(billing_pay_statement_detail.TAX_AMOUNT),
                nameof(billing_pay_statement_detail.CONTRACT_AMOUNT),
                nameof(billing_pay_statement_detail.PAYABLE_AMOUNT),
            });
            detail = WmsAutoMapper.Mapper.Map(dto, detail);
            CommonMethod.AutoFillModelData(detail, _unity, true, true);

            // The line is committed first so that the totals include the edited amount. The
            // payable is then linked again, which sets status 40 again and refreshes its statement
            // and execute stamps.
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    _unitofWork.Commit(true);
                    UpdateOrderAmount();
                    UpdateBillingPayable(new List<string> { detail.PAYABLE_ID }, true);
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Removes the given lines from a statement that is still New, then recalculates the header
        /// and releases the removed lines' payables, all inside one transaction.
        /// </summary>
        public void Delete(string statementId, List<decimal> lineIds)
        {
            _order = GetOrder(statementId);
            CheckExist();
            CheckOrderStatus();

            // Only lines that match the given numbers are removed. Numbers with no matching line
            // are ignored.
            var list = GetDetails(statementId, lineIds);
            foreach (var detail in list)
            {
                _repo.Delete(detail);
            }

            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // The deletes are committed before re-summing, so the totals exclude the
                    // removed lines.
                    _unitofWork.Commit(true);
                    UpdateOrderAmount();
                    UpdateBillingPayable(list.Select(n => n.PAYABLE_ID).ToList(), false);
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    throw ex;
                }
            }
        }

        /**
         * 设置命令的默认值
        */
        private void SetDefaultFields(billing_pay_statement order)
        {
            // Called on create and on edit, so a saved header always has New status and freshly
            // filled audit fields.
            order.STATEMENT_STATUS = BillingPayStatementStatus.New;
            CommonMethod.AutoFillModelData(order, _unity, true, true);
        }
        /**
         * 汇总数据
        */
        private void UpdateOrderAmount()
        {
            // The header totals are recomputed from the lines as stored, not adjusted by
            // difference. Example: two lines with ACTUAL_PAYMENT_AMOUNT 100 and 50 give
            // ACTUAL_PAYMENT_AMOUNT 150 and UNPAYMENTED_AMOUNT 150.
            var list = GetDetails(_order.STATEMENT_ID);
            _order.CONTRACT_AMOUNT = list.Sum(n => n.CONTRACT_AMOUNT);
            _order.PAYABLE_AMOUNT = list.Sum(n => n.PAYABLE_AMOUNT);
            _order.ACTUAL_PAYMENT_AMOUNT = list.Sum(n => n.ACTUAL_PAYMENT_AMOUNT);
            _order.TOTAL_ORIGINAL_AMOUNT = list.Sum(n => n.ORIGINAL_AMOUNT);
            _order.TOTAL_TAX_AMOUNT = list.Sum(n => n.TAX_AMOUNT);
            // The unpaid amount is set to the full actual amount. PAYMENTED_AMOUNT is not
            // subtracted.
            _order.UNPAYMENTED_AMOUNT = _order.ACTUAL_PAYMENT_AMOUNT; // 未付款金额
            // A null paid amount becomes 0.00; a value that is already set is kept.
            if (_order.PAYMENTED_AMOUNT == null)
            {
                _order.PAYMENTED_AMOUNT = 0.00m; // 已付款金额
            }
        }
        /**
         * 凭证关联/解除：
         * 应付凭证
        */
        private void UpdateBillingPayable(List<string> payableIds, bool toRelated)
        {
            // Only tracked entities are changed here; the caller commits them.
            var list = GetPayable(payableIds);
            foreach (var payable in list)
            {
                if (toRelated)
                {
                    // When linking, the payable gets status 40, the statement ID, and the header's
                    // statement user and date. When unlinking, it gets back the header's
                    // PAYABLE_STATUS and those three fields are cleared.
                    payable.STATUS = 40; // 已付款
                    payable.STATEMENT_ID = _order.STATEMENT_ID;
                    payable.STATEMENT_BY = _order.STATEMENT_BY;
                    payable.STATEMENT_DATE = _order.STATEMENT_DATE;
                }
                else
                {
                    // This is why Create records PAYABLE_STATUS from the payables: without it, a
                    // removed line could not put its payable back to the status it had before.
                    payable.STATUS = Convert.ToDecimal(_order.PAYABLE_STATUS); // 未付款
                    payable.STATEMENT_ID = null;
                    payable.STATEMENT_BY = null;
                    payable.STATEMENT_DATE = null;
                }
            }
            // The matching process rows are the status-40 rows of payable type whose INVOICE_ID is
            // one of the payable IDs. Their execute stamp is set when linking and cleared when
            // unlinking.
            var plist = GetPayableProcess(payableIds);
            foreach (var process in plist)
            {
                if (toRelated)
                {
                    process.EXECUTE_DATE = DateTime.Now;
                    process.EXECUTE_BY = User.UserID;
                }
                else
                {
                    process.EXECUTE_DATE = null;
                    process.EXECUTE_BY = null;
                }
                CommonMethod.AutoFillModelData(process, _unity, true, true);
            }
        }
        /**
         * 校验计费对象ID
        */
        private void CheckObjectId(BillingPayStatementEditDTO dto)
        {
            if (string.IsNullOrEmpty(dto.BILLING_OBJECT_NAME))
            {
                throw new BusinessException(C.R("Billing_000017")/*无效的数据,对象不能为空*/);
            }
        }
        /**
         * 是否存在
        */
        private void CheckExist()
        {
            // Must run before CheckOrderStatus, which reads _order.STATEMENT_STATUS and so needs a
            // loaded header.
            if (_order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }
        /**
         * 检查状态
        */
        private void CheckOrderStatus()
        {
            // Any status other than New blocks the change. The message starts with the statement
            // ID so that a batch result shows which statement failed.
            if (!_order.STATEMENT_STATUS.Equals(BillingPayStatementStatus.New))
            {
                throw new BusinessException(string.Format("{0}," + C.R("Billing_000018")/*该单据已创建凭证，不允许修改/删除*/, _order.STATEMENT_ID));
            }
        }
        /**
         * 获取命令
        */
        private billing_pay_statement GetOrder(string statementId)
        {
            return _repo.Get<billing_pay_statement>(n => n.STATEMENT_ID == statementId);
        }
        /**
         * 获取明细
        */
        private List<billing_pay_statement_detail> GetDetails(string statementId, List<decimal> lineIds = null)
        {
            // When lineIds is null, every line of the statement is returned. An empty list matches
            // no lines.
            if (lineIds != null)
            {
                return _repo.GetByQuery<billing_pay_statement_detail>(n => n.STATEMENT_ID == statementId && lineIds.Contains(n.LINE_ID));
            }
            return _repo.GetByQuery<billing_pay_statement_detail>(n => n.STATEMENT_ID == statementId);
        }

        /**
         * 获取付款单
        */
        public BillingPayStatementEditDTO Get(string statementId)
        {
            // The DTO is mapped from the stored header, and the user-defined field values are then
            // loaded into it.
            billing_pay_statement order = _repo.Get<billing_pay_statement>(n => n.STATEMENT_ID == statementId);
            BillingPayStatementEditDTO dto = WmsAutoMapper.Mapper.Map<billing_pay_statement, BillingPayStatementEditDTO>(order);
            _unity.CR<UdfMethod>(_udfmethod)
                .GetUdfData(order, dto, _unity.CR<UnitOfWork<scmwmsContext>>(_unitofWork).DataContext);

            return dto;
        }

        /**
         * 校验应付凭证
        */
        public void CheckPayable(List<string> payableIds)
        {
            // Validates a set of payables before a statement is built from them. The payables are
            // checked without saving anything, but _order is replaced by a transient header filled
            // from the first payable.
            var payables = GetPayable(payableIds);
            CheckPayableExist(payableIds, payables);
            // An empty ID list passes the count check, because both counts are zero. First then
            // throws InvalidOperationException.
            var first = payables.First();
            _order = new billing_pay_statement();
            if (requiredReceiveField.Contains(nameof(_order.CONTRACT_TYPE)))
            {
                _order.CONTRACT_TYPE = first.CONTRACT_TYPE_SC;
            }
            if (requiredReceiveField.Contains(nameof(_order.BILLING_OBJECT_ID)))
            {
                _order.BILLING_OBJECT_ID = first.CHARGE_OBJECT_ID;
            }
            if (requiredReceiveField.Contains(nameof(_order.PAYABLE_STATUS)))
            {
                _order.PAYABLE_STATUS = first.STATUS.ToString();
            }
            if (requiredReceiveField.Contains(nameof(_order.PAYMENT_MODE)))
            {
                _order.PAYMENT_MODE = first.PAYMENT_MODE;
            }
            CheckPayableStatus(payables);
            CheckPayableConsistency(payables);
        }
        /// <summary>
        /// Matches the payable rows whose PAYABLE_ID is in the list. Duplicate IDs still give one
        /// row each.
        /// </summary>
        private List<billing_payable> GetPayable(List<string> payableIds)
        {
            return _repo.GetByQuery<billing_payable>(n => payableIds.Contains(n.PAYABLE_ID));
        }
        private List<billing_invoice_status> GetPayableProcess(List<string> payableIds)
        {
            return _repo.GetByQuery<billing_invoice_status>(n => payableIds.Contains(n.INVOICE_ID) &&
                n.INVOICE_TYPE == InvoiceType.Payable && // 发票类型
                n.STATUS == 40 // 已付款
            );
        }
        /// <summary>
        /// Compares counts only, so a duplicated ID in payableIds fails the same way as a missing
        /// row.
        /// </summary>
        private void CheckPayableExist(List<string> payableIds, List<billing_payable> payables)
        {
            if (payableIds.Count != payables.Count)
            {
                throw new BusinessException(C.R("Billing_000019") /*数据不存在或已被删除*/);
            }
        }
        private void CheckPayableStatus(List<billing_payable> payables)
        {
            // Only payables in one of these two statuses may be added to a statement.
            decimal[] validStatus = new decimal[] {
                20,
                30
            };
            if (payables.Any(n => !validStatus.Contains(n.STATUS)))
            {
                // 当前FI凭证状态不允许操作[20,30]
                throw new BusinessException($"{C.R("Billing_000020")}:{C.R("Billing_000021")},{C.R("Billing_000022")}");
            }
        }
        /// <summary>
        /// Each header field that is set is compared with the distinct values of the matching
        /// payable field. Header fields that are empty are skipped.
        /// </summary>
        private void CheckPayableConsistency(List<billing_payable> payables)
        {
            if (!string.IsNullOrEmpty(_order.PAYABLE_STATUS))
            {
                var list = payables.Select(n => n.STATUS).Distinct();
                CheckConsistency(list, Convert.ToDecimal(_order.PAYABLE_STATUS), "凭证状态");
            }
            if (!string.IsNullOrEmpty(_order.CONTRACT_TYPE))
            {
                var list = payables.Select(n => n.CONTRACT_TYPE_SC).Distinct();
                CheckConsistency(list, _order.CONTRACT_TYPE, "合同类型");
            }
            if (!string.IsNullOrEmpty(_order.BILLING_OBJECT_ID))
            {
                var list = payables.Select(n => n.CHARGE_OBJECT_ID).Distinct();
                CheckConsistency(list, _order.BILLING_OBJECT_ID, "计费对象");
            }
            if (!string.IsNullOrEmpty(_order.PAYMENT_MODE))
            {
                var list = payables.Select(n => n.PAYMENT_MODE).Distinct();
                CheckConsistency(list, _order.PAYMENT_MODE, "结算方式");
            }
        }
        private void CheckConsistency<T>(IEnumerable<T> list, T orderVal, string type)
        {
            // The distinct values must be exactly one, and equal to the header value. Example:
            // header status "20" with payables at 20 and 20 gives {20} and passes. Payables at 20
            // and 30 give two values and throw. The type label is passed through C.R to build the
            // message.
            if (list.Count() != 1 || !orderVal.Equals(list.First()))
            {
                throw new BusinessException(string.Format(C.R("Billing_000027"), C.R(type)));
            }
        }

        /// <summary>
        /// Copies the UDF settings, matched by the "O_BPS_" prefix, onto each found statement. The
        /// wrapper commit runs even when udf is null or no statement is found.
        /// </summary>
        public void UpdateUdf(List<string> orderIds, UDFSettingDTO udf)
        {
            List<billing_pay_statement> list = SearchOrderByIds(orderIds);
            if (udf != null && list.Any())
            {
                foreach (billing_pay_statement pay in list)
                {
                    SCM.WMS7.DTO.AutoMapper.Extend(pay, udf, "O_BPS_");
                }
            }
            unitOfWorkWrap.Commit();
        }

        public List<billing_pay_statement> SearchOrderByIds(List<string> orderIds)
        {
            return _repo.GetByQuery<billing_pay_statement>(n => orderIds.Contains(n.STATEMENT_ID));
        }

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            // All five dependencies are taken from the same work context that was passed to the
            // constructor.
            _udfmethod = _unity.Resolve<UdfMethod>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _baseService = _unity.Resolve<BaseService>();
            _repo = _unity.Resolve<CrudRepositoryBase>();
            unitOfWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        /// <summary>
        /// 查询应付对账单
        /// </summary>
        public List<SCM.WMS7.DTO.Query.BillingPayStatementQueryDTO> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            // The dynamic search is handed to the shared query service, which returns the
            // statements already shaped as query DTOs.
            return _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<billing_pay_statement, SCM.WMS7.DTO.Query.BillingPayStatementQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 查询应付对账单明细
        /// </summary>
        public List<SCM.WMS7.DTO.Query.BillingPayStatementDetailQueryDTO> SearchDetail(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            // One page of lines is fetched by the search parameters and mapped to query DTOs.
            return WmsAutoMapper.Mapper.Map<List<SCM.WMS7.DTO.Query.BillingPayStatementDetailQueryDTO>>(_repo.GetByPage<billing_pay_statement_detail>(searchParameters).ToList());
        }

        /// <summary>
        /// 获取明细, null when the line does not exist
        /// </summary>
        public BillingPayStatementDetailEditDTO GetDetail(string statementId, decimal lineId)
        {
            // The line is found by statement ID and line number together, because line numbers
            // only count within one statement.
            var detail = _repo.Get<billing_pay_statement_detail>(n => n.STATEMENT_ID == statementId && n.LINE_ID == lineId);
            return detail == null ? null : WmsAutoMapper.Mapper.Map<billing_pay_statement_detail, BillingPayStatementDetailEditDTO>(detail);
        }

        /// <summary>
        /// 生成结算单号
        /// </summary>
        private string GenerateId()
        {
            // Each call takes the next number from the "BILLING_PAY_STATEMENT" sequence.
            return NextNumGenService.GetInstance().GenNextNumStr("BILLING_PAY_STATEMENT");
        }
    }
}
