/*
 * Handles disassembly work orders: queries and groups their lines, keeps their status rows up to
 * date, revokes their billing and hands over their picked lines. The constructor resolves every
 * collaborator from one work context, so all reads and writes go through the same unit of work.
 * The current order in _disassemblyOrder anchors the lazy properties, which query by its
 * DISASSEMBLY_ID on first read and cache the result in a field for the life of the instance. The
 * order-level flags are cached the same way, as nullable bools that are computed once. Write paths
 * either go through one of the Commit overloads or open a transaction per order and commit it
 * themselves. ProhibitCommit turns the Action-only Commit into a no-op.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Autofac.Features.AttributeFilters;
using FluentFTP.Helpers;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Common.Enum;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Query;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Param;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.SysData;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.EFEx.SP;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.SPService;
using SCM.WMS7.Service.OutboundWave;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Common.Cache.SysCustomer;
using SCM.WMS7.Service.Common.Cache.SysOwner;
using SCM.WMS7.Service.Common.Cache.MD;

namespace SCM.WMS7.Service
{
    /// <summary>
    ///     拆装工单服务
    /// </summary>
    public partial class DisassemblyService : BaseService, IDisassemblyService
    {
        #region 成员变量及初始化相关

        // IS_OK values of the sync results.
        private const string strY = "Y";
        private const string strN = "N";

        /// <summary>
        /// Work context that supplies every resolved service; it is also passed to the setting
        /// caches so lookups use the same context.
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>
        /// Its DataContext supplies the database transactions, and its Commit flushes the tracked
        /// changes.
        /// </summary>
        private WMSUnitOfWork _unitofWork;
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Repository used for every read and write of order, line, status and pick rows.
        /// </summary>
        private WMSCrudRepository _repo;
        /// <summary>
        /// Login user, captured once in the constructor; its UserID is stamped on status rows and
        /// pick updates.
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;
        private NextNumGenService _genService;

        private InvCommonMethod _invCommonMethod;
        private InboundFunction _inboundFunction;
        private OutboundCommonMethod _outboundCommonMethod;
        private OutboundFunction _outboundFunction;
        private InvTransRecord _invTransRecord;
        /// <summary>
        /// The order the lazy properties work on; reading any of them while this is null throws a
        /// NullReferenceException.
        /// </summary>
        private disassembly_order _disassemblyOrder;

        /// <summary>
        /// Per-instance caches, filled on first read of the matching property and then reused, so
        /// rows changed through other queries afterwards are not seen.
        /// </summary>
        private List<disassembly_bom_detail> _bomDetails;
        private List<disassembly_detail> _details;
        private List<disassembly_putaway_detail> _putawayDetails;
        private List<disassembly_pick_detail> _pickDetails;

        /// <summary>
        /// Null means the system setting has not been read yet; after the first read it holds the
        /// raw switch value.
        /// </summary>
        private bool? _isCanModifyDisassemblyBomQty;

        /// <summary>
        /// Null means the BOM ratio check has not run yet; it is computed once from BomDetails.
        /// </summary>
        private bool? _isDisassemblyBomQtyCalcByBomQtyAll;

        private bool _isDisassemblyAll;

        /// <summary>
        /// Filled only when the order names a manufacture plan.
        /// </summary>
        private manufacture_plan _manufacturePlan;

        private IManufactureRequiredService _requirementService;

        private IManufacturePlanService _planService;

        private WHConfigQueryDTO _wh;

        private List<lot_attribute> _inheritedLotList;

        /// <summary>
        /// Owner-level switch, cached after the first lookup.
        /// </summary>
        private bool? _isCanModifyLotAttribute;

        /// <summary>
        /// Stays null until SetDissassemblyOptions is called.
        /// </summary>
        private DisassemblyOptions _disassemblyOptions;

        /// <summary>The services the pieces use, from the work context (as AssemblyService takes them), so they share its unit of work.</summary>
        public DisassemblyService(IWmsWorkContext unity)
        {
            // Every service is resolved from the same context, so they share this instance's unit
            // of work.
            _unity = unity;
            _unitofWork = unity.Resolve<WMSUnitOfWork>();
            _baseDataEx = unity.Resolve<BaseDataServiceEx>();
            _repo = unity.Resolve<WMSCrudRepository>();
            // The user comes from the session at construction time, not on each call.
            _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            _genService = unity.Resolve<NextNumGenService>();
            _invCommonMethod = unity.Resolve<InvCommonMethod>();
            _inboundFunction = unity.Resolve<InboundFunction>();
            _outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            _outboundFunction = unity.Resolve<OutboundFunction>();
            _invTransRecord = unity.Resolve<InvTransRecord>();
            _requirementService = unity.Resolve<IManufactureRequiredService>();
            _planService = unity.Resolve<IManufacturePlanService>();
            _wh = unity.Resolve<WHConfigQueryDTO>();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
            relatedData = unity.Resolve<IDisassemblyOrderRelatedData>();
        }

        /// <summary>
        /// 设置拆卸选项 (read later, e.g. the operating device type)
        /// </summary>
        public void SetDissassemblyOptions(DisassemblyOptions disassemblyOptions)
        {
            // Replaces any earlier options; nothing copies them.
            _disassemblyOptions = disassemblyOptions;
        }

        private bool _isCheckStatusLegal;

        private List<disassembly_status> _disassemblyStatuss;

        protected CacheOwnerInfo _cacheOwnerInfo;

        private IOperationLogProcessor _operationLogProcessor;

        private IDisassemblyOrderRelatedData relatedData;

        /// <summary>
        /// Once true, Commit(Action) returns without running its action. The overload with an
        /// errorMessage out parameter does not check this flag.
        /// </summary>
        private bool IsProhibitCommit;

        private DisassemblyPutawayDetailQueryDTO _putawayDto;

        private List<disassembly_detail> _disassemblyDetails;

        private List<disassembly_order> _orders;

        private Dictionary<disassembly_detail, decimal> _processData;

        private List<disassembly_putaway_detail> _processPutawayDetails;

        private List<disassembly_putaway_detail> _existPutawayDetails;

        /// <summary>
        ///     用户
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginUser { get => _user; }

        /// <summary>
        ///     拆装单
        /// </summary>
        public disassembly_order Order { get => _disassemblyOrder; }

        /// <summary>
        ///     拆装单Bom的明细
        /// </summary>
        public List<disassembly_bom_detail> BomDetails
        {
            get
            {
                // The query runs only while the cache is null, so a non-null empty list is kept
                // and not queried again.
                if (_bomDetails == null)
                {
                    _bomDetails = GetDisassemblyBOMDetails(_disassemblyOrder.DISASSEMBLY_ID);
                }

                return _bomDetails;
            }
        }

        /// <summary>
        ///     拆装单上架明细
        /// </summary>
        public List<disassembly_putaway_detail> PutawayDetails
        {
            get
            {
                if (_putawayDetails == null)
                {
                    // The null-coalescing fallback makes the cached value non-null, so the query
                    // runs at most once and callers can enumerate it without checking.
                    _putawayDetails = _repo.GetByQuery<disassembly_putaway_detail>(n =>
                        n.DISASSEMBLY_ID == _disassemblyOrder.DISASSEMBLY_ID) ?? new List<disassembly_putaway_detail>();
                }

                return _putawayDetails;
            }
        }

        /// <summary>
        ///     拆装单捡货明细
        /// </summary>
        public List<disassembly_pick_detail> PickDetails
        {
            get
            {
                if (_pickDetails == null)
                {
                    // No fallback is applied here, unlike PutawayDetails, so the cache holds
                    // whatever GetByQuery returns.
                    _pickDetails = _repo.GetByQuery<disassembly_pick_detail>(n =>
                        n.DISASSEMBLY_ID == _disassemblyOrder.DISASSEMBLY_ID);
                }

                return _pickDetails;
            }
        }

        /// <summary>
        ///     拆装单明细
        /// </summary>
        public List<disassembly_detail> Details
        {
            get
            {
                if (_details == null)
                {
                    _details = GetDisassemblyDetails(_disassemblyOrder.DISASSEMBLY_ID);
                }

                return _details;
            }
        }

        /// <summary>
        ///     拆装单关联生产计划
        /// </summary>
        public manufacture_plan ManufacturePlan
        {
            get
            {
                // No query is made when the order has no MANUFACTURE_PLAN_ID, and the property
                // then returns null. If GetByID finds nothing, the cache stays null and the next
                // read queries again.
                if (_manufacturePlan == null && !String.IsNullOrEmpty(_disassemblyOrder.MANUFACTURE_PLAN_ID))
                {
                    _manufacturePlan = _repo.GetByID<manufacture_plan>(_disassemblyOrder.MANUFACTURE_PLAN_ID);
                }

                return _manufacturePlan;
            }
        }

        /// <summary>
        ///     拆装单的执行状态
        /// </summary>
        public List<disassembly_status> DisassemblyStatusList
        {
            get
            {
                if (_disassemblyStatuss == null)
                {
                    // Unlike GetDisassemblyStatusList, this list is not sorted by SEQ_NO.
                    _disassemblyStatuss = _repo.GetByQuery<disassembly_status>(n =>
                        n.ORDER_ID == _disassemblyOrder.DISASSEMBLY_ID);
                }

                return _disassemblyStatuss;
            }
        }

        /// <summary>
        ///     获取拆装单
        /// </summary>
        /// <param name="disassemblyId"></param>
        private disassembly_order GetDisassemblyOrder(string disassemblyId)
        {
            return _repo.Get<disassembly_order>(n => n.DISASSEMBLY_ID == disassemblyId);
        }

        /// <summary>
        ///     拆装单是否可以修改明细占比
        /// </summary>
        private bool IsCanModifyDisassemblyBomQty
        {
            get
            {
                if (!_isCanModifyDisassemblyBomQty.HasValue)
                {
                    sys_setting setting = CacheMethod.GetSysSetting("SYS-10097", _unity);
                    // Only the exact, case-sensitive value "Y" turns the switch on; a null VALUE
                    // gives false because "Y".Equals(null) is false.
                    _isCanModifyDisassemblyBomQty = "Y".Equals(setting.VALUE);
                }

                // Only the setting is cached; IsStandardMode is checked on every read, so a
                // standard-mode order never allows ratio changes even when the setting is on.
                return _isCanModifyDisassemblyBomQty.Value && !IsStandardMode;
            }
        }

        /// <summary>
        ///     拆装单是否按照明细占比计算拆装单明细数量
        /// </summary>
        private bool IsDisassemblyBomQtyCalcByBomQtyAll
        {
            get
            {
                if (!_isDisassemblyBomQtyCalcByBomQtyAll.HasValue)
                {
                    // A line passes when BOM_QTY times the order quantity equals its
                    // DISASSEMBLY_BOM_QTY. For example, BOM_QTY 2 and DISASSEMBLY_QTY 5 need 10,
                    // and a line holding 9 makes the whole result false. An empty BOM list gives
                    // true. The result is cached, so a later change to the order quantity is not
                    // reflected.
                    _isDisassemblyBomQtyCalcByBomQtyAll = BomDetails.All(p => p.BOM_QTY * _disassemblyOrder.DISASSEMBLY_QTY == p.DISASSEMBLY_BOM_QTY);
                }

                return _isDisassemblyBomQtyCalcByBomQtyAll.Value;
            }
        }

        /// <summary>
        ///     判断是否为标准拆装单
        /// </summary>
        public bool IsStandardMode => DisassemblyOrderMode.Standard.Equals(_disassemblyOrder.DISASSEMBLY_MODE);

        /// <summary>
        ///     可继承的批属性列表
        /// </summary>
        public List<lot_attribute> InheritedLotList
        {
            get
            {
                if (_inheritedLotList == null)
                {
                    _inheritedLotList = GetMultiInheritedLot();
                }

                return _inheritedLotList;
            }
        }

        /// <summary>
        ///     启用是否修改批属性的开关
        /// </summary>
        public bool IsCanModifyLotAttribute
        {
            get
            {
                if (!_isCanModifyLotAttribute.HasValue)
                {
                    // Switch lookup scoped to the order's owner, with false as the fallback.
                    _isCanModifyLotAttribute =
                        CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10103", _disassemblyOrder.OWNER_ID, false);
                }

                return _isCanModifyLotAttribute.Value;
            }
        }

        #endregion

        #region 方法

        /// <summary>
        ///     获取拆装单Bom的明细
        /// </summary>
        /// <param name="disassemblyId">拆装单ID</param>
        /// <param name="lineIds">拆装明细Bom行ID列表</param>
        private List<disassembly_bom_detail> GetDisassemblyBOMDetails(string disassemblyId, List<decimal> lineIds = null)
        {
            // A null lineIds returns every BOM line of the order. An empty list returns none,
            // because Contains is false for every row.
            if (lineIds != null)
            {
                return _repo.GetByQuery<disassembly_bom_detail>(n =>
                        n.DISASSEMBLY_ID == disassemblyId && lineIds.Contains(n.LINE_ID));
            }

            return _repo.GetByQuery<disassembly_bom_detail>(n =>
                n.DISASSEMBLY_ID == disassemblyId);
        }

        /// <summary>
        ///     获取拆装单的明细
        /// </summary>
        /// <param name="disassemblyId">拆装单ID</param>
        /// <param name="lineIds">拆装单明细行ID列表</param>
        private List<disassembly_detail> GetDisassemblyDetails(string disassemblyId, List<decimal> lineIds = null)
        {
            // Same rule as the BOM variant: null means all lines of the order, and an empty list
            // matches nothing.
            if (lineIds != null)
            {
                return _repo.GetByQuery<disassembly_detail>(n =>
                    n.DISASSEMBLY_ID == disassemblyId && lineIds.Contains(n.LINE_ID));
            }

            return _repo.GetByQuery<disassembly_detail>(n =>
                n.DISASSEMBLY_ID == disassemblyId);
        }

        /// <summary>
        ///     校验是否为空和抛出特殊逻辑异常
        /// </summary>
        /// <param name="order"></param>
        /// <param name="checkFunction"></param>
        /// <param name="message"></param>
        private void CheckDisassemblyOrder(disassembly_order order, Func<bool> checkFunction = null, string message = null)
        {
            // A missing order always throws, so the check function only ever sees an existing
            // order. A check that returns true is a failure; the message and the order ID are
            // joined with a comma, e.g. "msg,D001".
            if (order == null) ThrowBusinessException(C.R("数据不存在或已删除"));
            if (checkFunction != null && checkFunction.Invoke()) ThrowBusinessException(string.Format("{0},{1}", message, order?.DISASSEMBLY_ID));
        }

        /// <summary>
        ///     校验拆装单是否拆装完成
        /// </summary>
        /// <param name="order"></param>
        private void CheckDisassemblyStatus(disassembly_order order)
        {
            // Takes the first status row in the disassembly-complete state; other rows of the
            // order are ignored.
            disassembly_status status = _repo.GetByQuery<disassembly_status>(s =>
                s.ORDER_ID == order.DISASSEMBLY_ID && s.STATUS == DisassemblyOrderStatus.Disassemlby).FirstOrDefault();
            if (status == null)
            {
                throw new BusinessException(C.R("拆装工作单无拆装完成流程"));
            }

            // Both the begin and end dates must be set. A default(DateTime) value counts as unset,
            // the same as null.
            if (status.EXECUTE_B_DATE == null || status.EXECUTE_B_DATE == default(DateTime) || status.EXECUTE_E_DATE == null ||
                status.EXECUTE_E_DATE == default(DateTime))
            {
                throw new BusinessException(C.R("拆装工作单还未拆装完成"));
            }
        }

        /// <summary>
        ///     根据拆装单ID和状态获取对应的拆装状态信息
        /// </summary>
        /// <param name="disassemblyId">拆装单ID</param>
        /// <param name="currentStatus">状态</param>
        private disassembly_status GetDisassemblyStatus(string disassemblyId, int currentStatus)
        {
            // Looks up the status row of this order in the given state; GetDisassemblyStatus
            // callers get null when the order has no row for it.
            return _repo.Get<disassembly_status>(s => s.ORDER_ID == disassemblyId && s.STATUS == currentStatus);
        }

        /// <summary>
        ///     获取所有的拆装单状态信息
        /// </summary>
        /// <param name="disassemblyId">拆装单ID</param>
        private List<disassembly_status> GetDisassemblyStatusList(string disassemblyId)
        {
            // Sorted by SEQ_NO, so callers get the process steps in sequence.
            return _repo.GetByQuery<disassembly_status>(s =>
                s.ORDER_ID == disassemblyId).OrderBy(s => s.SEQ_NO).ToList();
        }

        /// <summary>
        ///     更新拆装单状态
        /// </summary>
        /// <param name="order">拆装单</param>
        /// <param name="currentStatus">当前状态</param>
        /// <param name="isForward"></param>
        /// <param name="completeStatus"></param>
        /// <param name="partStatus"></param>
        private void UpdateDisassemblyStatus(disassembly_order order, int currentStatus, bool isForward, KeyValuePair<Func<bool>, int> completeStatus, KeyValuePair<Func<bool>, int> partStatus = default)
        {
            // When the order has no row for currentStatus, nothing is changed, not even the order
            // status. The partStatus predicate is tested first; completeStatus is considered only
            // when partStatus is absent or false.
            disassembly_status status = GetDisassemblyStatus(order.DISASSEMBLY_ID, currentStatus);
            if (status != null)
            {
                // Forward action for the complete case: sets the begin date if it is unset, then
                // stamps the end date, the executor and the update fields with now and the current
                // user.
                Action handleCompleteOperaFunc = () =>
                {
                    // Appending "" to a null DateTime? gives an empty string, so this test catches
                    // null; default(DateTime) is treated as unset too.
                    if (string.IsNullOrEmpty(status.EXECUTE_B_DATE + "") || status.EXECUTE_B_DATE == default(DateTime))
                        status.EXECUTE_B_DATE = DateTime.Now;
                    status.EXECUTE_E_DATE = DateTime.Now;
                    status.EXECUTE_BY = _user.UserID;
                    status.UPDATED_DATE = DateTime.Now;
                    status.UPDATED_BY = _user.UserID;
                    _repo.Update(status);
                };
                // Forward action for the partial case: sets the begin date if it is unset and
                // clears any end date, leaving the step open.
                Action handlePartOperaFunc = () =>
                {
                    if ((string.IsNullOrEmpty(status.EXECUTE_B_DATE + "") || status.EXECUTE_B_DATE == default(DateTime)))
                        status.EXECUTE_B_DATE = DateTime.Now;
                    if (!string.IsNullOrEmpty(status.EXECUTE_E_DATE + "") && status.EXECUTE_E_DATE != default(DateTime))
                        status.EXECUTE_E_DATE = null;
                    status.EXECUTE_BY = _user.UserID;
                    status.UPDATED_DATE = DateTime.Now;
                    status.UPDATED_BY = _user.UserID;
                    _repo.Update(status);
                };
                // Backward action for the partial case: changes the row only when an end date is
                // set, clearing the end date and the executor.
                Action undoFinishFunc = () =>
                {
                    if (!string.IsNullOrEmpty(status.EXECUTE_E_DATE + "") && status.EXECUTE_E_DATE != default(DateTime))
                    {
                        status.EXECUTE_E_DATE = null;
                        status.EXECUTE_BY = null;
                        status.UPDATED_DATE = DateTime.Now;
                        status.UPDATED_BY = _user.UserID;
                        _repo.Update(status);
                    }
                };
                // Backward action for the complete case: clears both dates and the executor
                // unconditionally.
                Action undoPartFunc = () =>
                {
                    status.EXECUTE_B_DATE = null;
                    status.EXECUTE_E_DATE = null;
                    status.EXECUTE_BY = null;
                    status.UPDATED_DATE = DateTime.Now;
                    status.UPDATED_BY = _user.UserID;
                    _repo.Update(status);
                };
                // handleFinishFunc runs when partStatus holds, and handlePartFunc runs when
                // completeStatus holds; isForward picks the forward or undo variant of each.
                var handleFinishFunc = isForward ? handlePartOperaFunc : undoFinishFunc;
                var handlePartFunc = isForward ? handleCompleteOperaFunc : undoPartFunc;
                // An omitted partStatus is default(KeyValuePair), whose Key is null, so this
                // branch is skipped. completeStatus.Key is invoked without a null check, so it
                // must be supplied.
                if (partStatus.Key != null && partStatus.Key.Invoke())
                {
                    handleFinishFunc();
                    // The order status is only ever raised, never lowered, even in the backward
                    // direction. For example, a current 10 with a target of 20 becomes 20, while a
                    // current 30 stays 30.
                    if (order.DISASSEMBLY_STATUS <= partStatus.Value)
                    {
                        order.DISASSEMBLY_STATUS = partStatus.Value;
                        _repo.Update(order);
                    }
                }
                else if (completeStatus.Key.Invoke())
                {
                    handlePartFunc();
                    if (order.DISASSEMBLY_STATUS <= completeStatus.Value)
                    {
                        order.DISASSEMBLY_STATUS = completeStatus.Value;
                        _repo.Update(order);
                    }
                }
            }
        }

        /// <summary>
        ///     补全数据模型
        /// </summary>
        /// <param name="oraModel">数据模型</param>
        private void AutoFillModelData<T>(T oraModel)
        {
            // The helper and the base service each fill the model, in this order, so the base fill
            // runs last.
            CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData((object)oraModel);
        }

        /// <summary>
        ///     抛出异常BusinessException
        /// </summary>
        /// <param name="message"></param>
        private void ThrowBusinessException(string message)
        {
            // Always throws, so code after a call to it does not run.
            throw new BusinessException(message);
        }
        #endregion
        #region 提交操作

        /// <summary>
        /// 禁止进入Commit方法
        /// </summary>
        public void ProhibitCommit()
        {
            // From now on, any Commit(Action) call skips its action entirely, so those changes are
            // neither made nor saved.
            IsProhibitCommit = true;
        }

        private void Commit(Action action)
        {
            if (IsProhibitCommit) return;
            // When an outer transaction is open, the action runs inside it and only the unit of
            // work is flushed. Committing or rolling back is left to the owner of that
            // transaction, and exceptions pass through without a reset.
            var ts = _unitofWork.DataContext.Database.CurrentTransaction;
            if (ts != null)
            {
                action();
                _unitofWork.Commit();
            }
            else
            {
                // With no outer transaction, one is opened here. On failure the unit of work is
                // reset before the rollback, and the exception is rethrown.
                ts = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    action();
                    _unitofWork.Commit();
                    ts.Commit();
                }
                catch (Exception e)
                {
                    _unitofWork.Reset();
                    ts.Rollback();
                    throw e;
                }
                finally
                {
                    // The transaction opened here is disposed on both success and failure.
                    ts?.Dispose();
                }
            }
        }

        /// <summary>
        ///     事务操作
        /// </summary>
        /// <param name="action">action</param>
        /// <param name="errorMessage">返回异常信息</param>
        private void Commit(Action action, out string errorMessage)
        {
            // Never throws from the action: an empty errorMessage means success, and otherwise it
            // holds the exception message. It always begins its own ReadCommitted transaction.
            errorMessage = string.Empty;
            using (var ts = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    action();
                    _unitofWork.Commit();
                    ts.Commit();
                }
                catch (Exception e)
                {
                    // A failing reset or rollback is logged on its own, so the original error is
                    // still logged and returned.
                    try
                    {
                        _unitofWork.Reset();
                        ts.Rollback();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError(ex);
                    }

                    LogEx.LogError(e);
                    errorMessage = e.Message;
                }
            }
        }

        #endregion
        #region 基础操作

        /// <summary>
        /// 查询拆解操作单列表
        /// </summary>
        /// <param name="searchParameters">条件</param>
        /// <returns></returns>
        public List<DisassemblyOrderQueryDTO> SearchDisassemblyOrder(SearchParameters searchParameters)
        {
            // Paging, filtering and mapping are delegated to the generic query on the base data
            // service.
            return _baseDataEx.GetQueryModeList<disassembly_order, DisassemblyOrderQueryDTO>(searchParameters);
        }

        public DisassemblyOrderEditDTO GetDisassemblyOrderEditDtpoById(string id)
        {
            // Loads the order by ID and maps it to the edit DTO.
            return _baseDataEx.GetEditModel<disassembly_order, DisassemblyOrderEditDTO>(id);
        }

        public List<DisassemblyDetailQueryDTO> GetDisassemblyDetailQueryDto(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<disassembly_detail, DisassemblyDetailQueryDTO>(searchParameters);
        }

        /// <summary>
        /// 拆卸单和`组装单明细按照字段分组
        /// </summary>
        /// <param name="data">明细数据</param>
        /// <param name="groupFieldIds">分组的字段</param>
        /// <returns></returns>
        public List<DisassemblyDetailQueryDTO> ToGroupByFieldIds(List<DisassemblyDetailQueryDTO> data, List<string> groupFieldIds)
        {
            // Null or empty data or grouping fields return the input unchanged.
            if(data == null || !data.Any() || groupFieldIds == null || !groupFieldIds.Any())
                return data;

            var actionData = new List<DisassemblyDetailQueryDTO>();
            var tmpDataMap = new Dictionary<string, List<DisassemblyDetailQueryDTO>>();
            string[] columnIds = groupFieldIds.ToArray();
            foreach (var demo in data)
            {
                // The key is generated from a fresh DTO extended from the row, with only the
                // grouping column IDs passed as includeFields. Rows whose keys match land in the
                // same group.
                var tmpData = new DisassemblyDetailQueryDTO();
                tmpData.Extend(demo, includeFields: columnIds);
                var key = tmpData.GenerateUniqueKey();
                if (!tmpDataMap.ContainsKey(key))
                {
                    tmpDataMap.Add(key, new List<DisassemblyDetailQueryDTO>());
                }

                tmpDataMap[key].Add(demo);
            }

            foreach (var x in tmpDataMap)
            {
                // The first row of each group is mapped to a new DTO that serves as the template
                // for all its other fields; only the two quantities are summed. For example, rows
                // with quantities 3 and 4 and putaway quantities 1 and 0 give 7 and 1.
                var demo = x.Value.First();
                var updateData = WmsAutoMapper.Mapper.Map<DisassemblyDetailQueryDTO, DisassemblyDetailQueryDTO>(demo);
                updateData.DISASSEMBLY_QTY= x.Value.Sum(d =>
                {
                    return d.DISASSEMBLY_QTY;
                });
                updateData.PUTAWAY_QTY = x.Value.Sum(d =>
                {
                    return d.PUTAWAY_QTY;
                });
                actionData.Add(updateData);
            }
            
            // Returns a new list; the caller's list and its items are not modified.
            data = actionData;
            return data;
        }

        /// <summary>
        /// 查询拆装单bom列表
        /// </summary>
        /// <param name="searchParameters">条件</param>
        /// <returns></returns>
        public List<DisassemblyBomDetailQueryDTO> GetDisassemblyBomDetailQueryDto(SearchParameters searchParameters)
        {
            // BOM lines are queried through the same generic query path.
            return _baseDataEx.GetQueryModeList<disassembly_bom_detail, DisassemblyBomDetailQueryDTO>(searchParameters);
        }

        /// <summary>
        /// 解装单捡货明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<DisassemblyPickDetailQueryDTO> GetDisassemblyPickDetailQueryDto(SearchParameters searchParameters)
        {
            // Pick lines are queried through the same generic query path.
            return _baseDataEx.GetQueryModeList<disassembly_pick_detail, DisassemblyPickDetailQueryDTO>(
                searchParameters);
        }
        #endregion

        /// <summary>
        /// Stops the operation with a business error carrying the message.
        /// </summary>
        private void ThrowWMSBusinessException(string message)
        {
            // Always throws, in the same way as ThrowBusinessException.
            throw new BusinessException(message);
        }

        /// <summary>
        /// 撤销计费: deletes the billing invoice (business type of the disassembly order billing) of each
        /// billed disassembly order and marks it unbilled, one transaction an order, as the other order
        /// services revoke theirs; a failure is reported in that order's result.
        /// </summary>
        public List<SCM.WMS7.DTO.Other.SyncResult> RevokerBillingInvoice(List<string> disassemblyIds)
        {
            var result = new List<SCM.WMS7.DTO.Other.SyncResult>();
            var billingService = _unity.Resolve<BillingService>();
            // Results cover only orders that exist, so IDs with no matching order get no entry.
            // Each order has its own transaction, so one failure does not stop the rest.
            foreach (var order in _repo.GetByQuery<disassembly_order>(x => disassemblyIds.Contains(x.DISASSEMBLY_ID)))
            {
                using var tran = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    // An order that is not billed fails with the localized message, formatted with
                    // its ID.
                    if (order.IS_BILLING != "Y")
                    {
                        throw new BusinessException(string.Format(C.R("Inv_000176"), order.DISASSEMBLY_ID));
                    }
                    billingService.DeleteBillingInvoice(order.DISASSEMBLY_ID, new SCM.WMS7.Service.Common.Processor.BillingCharge.BillingChargeParaBuildDisassemblyOrder().BusinessType);
                    order.IS_BILLING = "N";
                    _repo.Update(order);
                    _unitofWork.Commit();
                    tran.Commit();
                    // The success entry is added only after both the unit of work and the
                    // transaction have committed.
                    result.Add(new SCM.WMS7.DTO.Other.SyncResult() { IS_OK = "Y", DATA_ID = order.DISASSEMBLY_ID });
                    billingService.SendMessageForDeleteBillingInvoice();
                }
                catch (Exception ex)
                {
                    // The failure is captured in the result, with the exception message as
                    // ERROR_MSG, and the loop continues.
                    tran.Rollback();
                    result.Add(new SCM.WMS7.DTO.Other.SyncResult() { IS_OK = "N", DATA_ID = order.DISASSEMBLY_ID, ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// Hands over the picked lines of disassembly order v.ORDER_ID on the LPN v.LPN_ID (their
        /// TO_LPN_ID): each one still New gets HANDOVER_STATUS_SC Handover; gives the pick lines
        /// handed over (DISASSEMBLY_PICK_IDs, comma-separated).
        /// </summary>
        public string UpdateDisassemblyPickDetailQueryDto(SCM.WMS7.DTO.Other.HandoverDTO v)
        {
            // Only lines of this order on this LPN are taken, and only those with PICKED_QTY above
            // zero that are still New.
            var picks = _repo.GetByQuery<disassembly_pick_detail>(q => q.DISASSEMBLY_ID == v.ORDER_ID && q.TO_LPN_ID == v.LPN_ID && q.PICKED_QTY > 0 && q.HANDOVER_STATUS_SC == HandOverStatusEnum.New);
            foreach (var pick in picks)
            {
                pick.HANDOVER_STATUS_SC = HandoverStatus.Handover;
                AutoFillModelData(pick);
                _repo.Update(pick);
            }
            // One commit saves every updated line. An empty match still commits and returns an
            // empty string, since string.Join of no items is "".
            _unitofWork.Commit();
            return string.Join(",", picks.Select(p => p.DISASSEMBLY_PICK_ID));
        }
    }
}
