/*
 * Confirms the putaway of received goods onto a target location and returns a web API result.
 * Callers first store the query, lot attributes, suggested and target locations, options, serial
 * numbers and an optional pre-pack processor through the setters. PutawayConfirm then validates
 * the target location, the pallets and the suggested location. It optionally writes general
 * putaway tasks from the open putaway details and confirms the open task details receipt by
 * receipt against the requested quantity. Last, it moves inventory serials for the confirmed
 * tasks. All steps share state through instance fields, so one instance serves one confirmation at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.Putaway;
namespace SCM.WMS7.Service.Common.Processor
{
    public partial class PutawayProcessService
    {
        /// <summary>
        /// Work context used to resolve services, read system settings and build the user's owner
        /// authority condition.
        /// </summary>
        IWmsWorkContext unity;

        /// <summary>The work context and the services its fields hold, from the container.</summary>
        public PutawayProcessService(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            this.unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._inboundFunction = unity.Resolve<InboundFunction>();
            this._whModel = CommonMethod.GetWh(unity);
            this._inboundInfoService = unity.Resolve<InboundInfoService>();
            this._inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
        }

        /// <summary>
        /// Both units of work are resolved once in the constructor and are only exposed through the
        /// read-only properties below.
        /// </summary>
        UnitOfWork<scmwmsContext> unitOfWork;

        public UnitOfWork<scmwmsContext> UnitOfWork 
        {
            get { return unitOfWork; }
        }

        UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get { return unitOfWorkWrap; }
        }

        CrudRepositoryBase _repo;

        /// <summary>
        /// Filter set by SetParam; its RECEIPT_ID, CASE_ID, LINE_ID, OWNER_ID, SKU_ID and
        /// PUTAWAY_QTY drive both detail queries and the quantity split.
        /// </summary>
        PutawayDetailQueryDTO _putawayDetailQueryDto;

        LotAttributeDTO _skuLot;

        /// <summary>
        /// Suggested location as given; CheckSuggestLoc replaces it with the stored LOC when it
        /// differs from the target.
        /// </summary>
        string _suggestLoc;

        /// <summary>
        /// Target location code; PutawayConfirm overwrites it with the stored LOC once the location
        /// is found.
        /// </summary>
        string _toLoc;

        /// <summary>
        /// Must be set through SetOption before PutawayConfirm, because Putaway,
        /// GetPutawayTaskDetail and Confirm dereference it.
        /// </summary>
        PutawayOption _putawayOption;

        /// <summary>
        /// Loaded by SetTargetLoc and checked by ChekTargetLoc before any other step reads it.
        /// </summary>
        location _targetLoc;

        InboundFunction _inboundFunction;

        RoleManage.DTO.WHConfigQueryDTO _whModel;

        DTO_LOGIN_USER_INFO _user;

        /// <summary>
        /// Fetched from the user context on first use and cached for the life of this instance.
        /// </summary>
        DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        InboundInfoService _inboundInfoService;

        InboundCommonMethod _inboundCommonMethod;

        /// <summary>
        /// Serial numbers passed on unchanged to the inventory serial update; null when
        /// SetSerialNos is never called.
        /// </summary>
        List<string> _serialNos;

        /// <summary>
        /// Never null after SetParam; an empty list switches off every LPN filter.
        /// </summary>
        List<string> _lpnIds;

        /// <summary>
        /// Target pallet from the options; when set, Confirm rebuilds any task whose TO_LPN_ID
        /// differs from it.
        /// </summary>
        string _toLpnId;

        /// <summary>
        /// Must run before PutawayConfirm. A null receiptIds adds no receipt filter, but an empty
        /// non-null list matches no rows in either query.
        /// </summary>
        public void SetParam(PutawayDetailQueryDTO putawayDetailQueryDto, LotAttributeDTO skuLot, string suggestLoc, string toLoc, List<string> receiptIds = null)
        {
            this.receiptIds = receiptIds;
            this._putawayDetailQueryDto = putawayDetailQueryDto;
            this._skuLot = skuLot;
            this._suggestLoc = suggestLoc;
            this._toLoc = toLoc;
            // LPN_ID may hold several pallets separated by commas, for example "P1,P2" becomes two
            // entries.
            this._lpnIds = string.IsNullOrEmpty(_putawayDetailQueryDto.LPN_ID) ? new List<string>() : _putawayDetailQueryDto.LPN_ID.Split(',').ToList();
        }

        public void SetSerialNos(List<string> serialNos)
        {
            _serialNos = serialNos;
        }

        public void SetOption(PutawayOption putawayOption)
        {
            _putawayOption = putawayOption;
            // A null option is replaced by a default instance so later reads of its flags do not
            // fail.
            _putawayOption = _putawayOption == null ? new PutawayOption() : _putawayOption;
            _toLpnId = _putawayOption.ToLpnId;
        }

        public void SetPutawayPrePackProcess(PutawayPrePackProcess putawayPrePackProcess)
        {
            this._putawayPrePackProcess = putawayPrePackProcess;
        }

        /// <summary>
        /// Optional receipt restriction shared by GetPutawayDetail and GetPutawayTaskDetail.
        /// </summary>
        private List<string> receiptIds;

        /// <summary>
        /// Rejects a target location that is missing, not active ("Y") or whose status is not "OK",
        /// in that order, so the first failing check decides the message.
        /// </summary>
        private void ChekTargetLoc()
        {
            if (_targetLoc == null)
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000058"), _toLoc));
            }

            if (_targetLoc.IS_ACTIVE != "Y")
            {
                throw new BusinessException(string.Format(C.R("Putaway_000001"), _toLoc));
            }

            if (_targetLoc.STATUS != "OK")
            {
                throw new BusinessException(string.Format(C.R("Putaway_000002"), _toLoc));
            }
        }

        /// <summary>
        /// Reads the task details that Confirm will execute: only positive quantities in New or
        /// Processing status, narrowed by each filter that is set.
        /// </summary>
        private List<putaway_task_detail> GetPutawayTaskDetail()
        {
            List<int> validStatus = new List<int>() { PutawayStatus.New, PutawayStatus.Processing };
            var query = _repo.GetQueryableByQuery<putaway_task_detail>(n => n.PUTAWAY_QTY > 0 && validStatus.Contains(n.PT_STATUS_SC), false);
            if (receiptIds != null)
            {
                query = query.Where(n => receiptIds.Contains(n.RECEIPT_ID));
            }
            if (!string.IsNullOrEmpty(_putawayDetailQueryDto.RECEIPT_ID))
            {
                query = query.Where(n => n.RECEIPT_ID == _putawayDetailQueryDto.RECEIPT_ID);
            }
            if (!string.IsNullOrEmpty(_putawayDetailQueryDto.CASE_ID))
            {
                query = query.Where(n => n.CASE_ID == _putawayDetailQueryDto.CASE_ID);
            }
            if (_lpnIds.Any())
            {
                query = query.Where(n => _lpnIds.Contains(n.LPN_ID));
            }
            if (_putawayDetailQueryDto.LINE_ID > 0)
            {
                query = query.Where(n => n.PT_LINE_ID == _putawayDetailQueryDto.LINE_ID);
            }
            if (!string.IsNullOrEmpty(_putawayDetailQueryDto.OWNER_ID))
            {
                query = query.Where(n => n.OWNER_ID == _putawayDetailQueryDto.OWNER_ID);
            }
            // Only the first authority condition with the In method is applied; without one, no
            // owner restriction is added.
            ConditionItem ownerCondition =
                CommonMethod.GetUserAuthorityCondition(unity, "OWNER").FirstOrDefault(n =>
                    n.Method == QueryMethod.In);
            if (ownerCondition != null)
            {
                // The condition value is accepted as either a List<string> or a string[]; any
                // other shape throws.
                IList<string> ownerIds = ownerCondition.Value as List<string>;
                if (ownerIds == null)
                {
                    ownerIds = ownerCondition.Value as string[];
                }

                if (ownerIds == null)
                {
                    throw new BusinessException(C.R("货主授权转换有误"));
                }

                query = query.Where(n => ownerIds.Contains(n.OWNER_ID));
            }
            if (!string.IsNullOrEmpty(_putawayDetailQueryDto.SKU_ID))
            {
                query = query.Where(n => n.SKU_ID == _putawayDetailQueryDto.SKU_ID);

                // The assignment filter only applies when a SKU is given, limiting tasks to those
                // assigned to the current user.
                if (_putawayOption.IsAssign)
                {
                    query = query.Where(n => n.IS_ASSIGN == "Y" && LoginUser.UserID == n.ASSIGN_BY);
                }
            }
            var taskdetaillist = query.ToList();
            return taskdetaillist;
        }

        /// <summary>
        /// Reads putaway details that still have quantity to put away (received above put away),
        /// with the same receipt, case, LPN, line and owner filters as the task query.
        /// </summary>
        private List<putaway_detail> GetPutawayDetail()
        {
            var query = _repo.GetQueryableByQuery<putaway_detail>(n => n.RECEIVED_QTY > n.PUTAWAY_QTY, false);

            if (receiptIds != null)
            {
                query = query.Where(n => receiptIds.Contains(n.RECEIPT_ID));
            }

            if (!string.IsNullOrEmpty(_putawayDetailQueryDto.RECEIPT_ID))
            {
                query = query.Where(n => n.RECEIPT_ID == _putawayDetailQueryDto.RECEIPT_ID);
            }

            if (!string.IsNullOrEmpty(_putawayDetailQueryDto.CASE_ID))
            {
                query = query.Where(n => n.CASE_ID == _putawayDetailQueryDto.CASE_ID);
            }
            if(_lpnIds.Any())
            {
                query = query.Where(n => _lpnIds.Contains(n.LPN_ID));
            }

            if (_putawayDetailQueryDto.LINE_ID > 0)
            {
                query = query.Where(n => n.LINE_ID == _putawayDetailQueryDto.LINE_ID);
            }

            if (!string.IsNullOrEmpty(_putawayDetailQueryDto.OWNER_ID))
            {
                query = query.Where(n => n.OWNER_ID == _putawayDetailQueryDto.OWNER_ID);
            }
            ConditionItem ownerCondition =
                CommonMethod.GetUserAuthorityCondition(unity, "OWNER").FirstOrDefault(n =>
                    n.Method == QueryMethod.In);
            if (ownerCondition != null)
            {
                IList<string> ownerIds = ownerCondition.Value as List<string>;
                if (ownerIds == null)
                {
                    ownerIds = ownerCondition.Value as string[];
                }

                if (ownerIds == null)
                {
                    throw new BusinessException(C.R("货主授权转换有误"));
                }

                query = query.Where(n => ownerIds.Contains(n.OWNER_ID));
            }
            if (!string.IsNullOrEmpty(_putawayDetailQueryDto.SKU_ID))
            {
                List<string> lotList = new List<string>();
                query = query.Where(n => n.SKU_ID == _putawayDetailQueryDto.SKU_ID);
                // Lot attributes only narrow the query when CheckModelIsNull accepts them; a lot
                // lookup that finds nothing throws instead of returning every lot.
                if (_skuLot != null)
                {
                    if (CommonMethod.CheckModelIsNull(_skuLot))
                    {
                        lotList = CommonMethod.GetLotListByLotAttribute(new List<string>()
                        {
                            _putawayDetailQueryDto.SKU_ID
                        }, _skuLot, unity);
                        if (lotList == null || !lotList.Any())
                        {
                            throw new BusinessException(C.R("BaseInfoService_000034"));
                        }
                    }
                }
                // lotList stays empty when no usable lot attributes were given, so the lot filter
                // is skipped.
                if (lotList.Any())
                {
                    query = query.Where(n => lotList.Contains(n.LOT));
                }
            }
            var detailList = query.ToList();
            return detailList;
        }

        /// <summary>
        /// Only a suggested location that differs from the target is looked up; an empty or
        /// identical one is kept as is.
        /// </summary>
        private void CheckSuggestLoc()
        {
            if (!string.IsNullOrEmpty(_suggestLoc) && _suggestLoc != _toLoc)
            {
                location suggestLoc = _repo.GetByID<location>(_suggestLoc);
                if (suggestLoc == null)
                {
                    throw new BusinessException(string.Format(C.R("WebApiService_000060"), _suggestLoc));
                }
                // Keeps the LOC value as stored, so the suggested location written to tasks
                // matches the location table.
                this._suggestLoc = suggestLoc.LOC;
            }
        }

        /// <summary>
        /// Caller must pass at least one detail, because the owner is taken from the first one.
        /// When the owner's setting is on, the target must have a LOC_GROUP.
        /// </summary>
        private void CheckLocGroup(List<putaway_detail> putawayDetails)
        {
            var ownerId = putawayDetails.First().SKU_OWNER_ID;
            bool isSettingOn = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10059", ownerId);
            if (isSettingOn)
            {
                if (string.IsNullOrEmpty(_targetLoc.LOC_GROUP))
                {
                    throw new BusinessException(string.Format(C.R("WebApiService_000061"), _targetLoc.LOC_GROUP));
                }

                var skuIds = putawayDetails.Select(n => n.SKU_ID).Distinct().ToArray();
                var skuRules = _repo.GetByQuery<sku_rule>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID));
                foreach (sku_rule skuRule in skuRules)
                {
                    // Each rule's LOC_GROUP is a comma list; rules with "A,B" reject a target in
                    // group "C". SKUs without a rule, or rules with an empty group, pass.
                    if (!string.IsNullOrEmpty(skuRule.LOC_GROUP) &&
                        !skuRule.LOC_GROUP.Split(',').Contains(_targetLoc.LOC_GROUP))
                    {
                        throw new BusinessException(string.Format(C.R("WebApiService_000062"), skuRule.SKU_ID,
                            skuRule.LOC_GROUP, _targetLoc.LOC_GROUP));
                    }
                }
            }
        }

        /// <summary>
        /// Optional; when set, Putaway lets it adjust each new task detail for packing before
        /// execution.
        /// </summary>
        PutawayPrePackProcess _putawayPrePackProcess = null;

        /// <summary>
        /// General putaway turns open putaway details into tasks to the target location and
        /// executes them. It is skipped for assigned putaway or when general task details are
        /// switched off in the options.
        /// </summary>
        private void Putaway()
        {
            //如果不是通用上架就不必再进行通用上架
            if (_putawayOption.IsAssign || !_putawayOption.IsGeneralPutawayTaskDetail)
            {
                return;
            }

            List<putaway_detail> putawayDetails = GetPutawayDetail();
            if (!putawayDetails.Any())
            {
                return;
            }

            CheckLocGroup(putawayDetails);

            // Total open quantity across the details; rows with a null received or put-away
            // quantity add nothing.
            var preceivedQty = putawayDetails.Sum(s =>
                (s.RECEIVED_QTY.HasValue && s.PUTAWAY_QTY.HasValue) ? (s.RECEIVED_QTY.Value - s.PUTAWAY_QTY.Value) : (decimal?)null) ?? 0;
            // A requested quantity of 0 means put away everything open, so only a non-zero request
            // is checked against the total.
            if (_putawayDetailQueryDto.PUTAWAY_QTY != 0 && _putawayDetailQueryDto.PUTAWAY_QTY > preceivedQty)
            {
                throw new BusinessException(C.R("WebApiService_000063"));
            }

            var tmpPutawayQty = _putawayDetailQueryDto.PUTAWAY_QTY == 0 ? preceivedQty : _putawayDetailQueryDto.PUTAWAY_QTY;

            List<putaway_task_detail> taskdetaillist;
            decimal putawayQty = 0;
            var dic = new Dictionary<putaway_detail, List<putaway_task_detail>>();
            // Fills details in query order until the requested quantity runs out. For example,
            // open quantities 5 and 3 with 6 requested give tasks of 5 and 1, and the loop stops
            // at zero.
            foreach (var item in putawayDetails)
            {
                if (CommonMethod.GetDecReduce(item.RECEIVED_QTY, item.PUTAWAY_QTY) <= 0)
                {
                    continue;
                }

                taskdetaillist = new List<putaway_task_detail>();
                if (tmpPutawayQty >= CommonMethod.GetDecReduce(item.RECEIVED_QTY, item.PUTAWAY_QTY))
                {
                    putawayQty = CommonMethod.GetDecReduce(item.RECEIVED_QTY, item.PUTAWAY_QTY);
                }
                else
                {
                    putawayQty = tmpPutawayQty.GetValueOrDefault();
                }

                putaway_task_detail taskDetail = new putaway_task_detail();
                AutoMapperTool.Map(item, taskDetail);
                taskDetail.PT_LINE_ID = item.LINE_ID;
                taskDetail.TO_LOC = _targetLoc.LOC;
                taskDetail.SUGGEST_LOC = _suggestLoc;
                taskDetail.PUTAWAY_QTY = putawayQty;
                taskDetail.TO_LPN_ID = _toLpnId;

                // Runs after mapping so the pre-pack processor sees the final location, pallet and
                // quantity.
                _putawayPrePackProcess?.ProcessTaskDetailPack(taskDetail);

                taskdetaillist.Add(taskDetail);
                dic.Add(item, taskdetaillist);
                tmpPutawayQty = CommonMethod.GetDecReduce(tmpPutawayQty, putawayQty);
                if (tmpPutawayQty == 0)
                {
                    break;
                }
            }

            // Each detail is executed with its own task list; an exception stops the remaining
            // details.
            foreach (KeyValuePair<putaway_detail, List<putaway_task_detail>> valuePair in dic)
            {
                try
                {
                    _inboundFunction.ExecutePutawayTask(valuePair.Key.RECEIPT_ID, valuePair.Key, valuePair.Value,
                        LoginUser.UserID, _whModel);
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// EXEC_RESULT is always "Y". STATUS is only set when a receipt was given: "Y" if that
        /// receipt's PT_STATUS_SC equals 30, otherwise "N".
        /// </summary>
        WebApiResult BuildProcessResult()
        {
            WebApiResult result = new WebApiResult();
            result.EXEC_RESULT = "Y";
            if (!string.IsNullOrEmpty(_putawayDetailQueryDto.RECEIPT_ID))
            {
                var receiptInfo = _repo.Get<receipt>(q => q.RECEIPT_ID == _putawayDetailQueryDto.RECEIPT_ID);
                if (receiptInfo != null && receiptInfo.PT_STATUS_SC == 30)
                {
                    result.STATUS = "Y";
                }
                else
                {
                    result.STATUS = "N";
                }
            }

            return result;
        }

        /// <summary>
        /// The pallets given (LPN_ID) must each still have an open putaway line (New or
        /// Processing), since the tasks below are read by them.
        /// </summary>
        private void CheckLpn()
        {
            if (!_lpnIds.Any())
            {
                return;
            }
            var status = new List<int> { PutawayStatus.New, PutawayStatus.Processing };
            // Collects the pallets that do have an open putaway detail; the difference below lists
            // each scanned pallet without one.
            var openLpnIds = _repo.GetQueryableByQuery<putaway_detail>(p => _lpnIds.Contains(p.LPN_ID) && status.Contains(p.PT_STATUS_SC), false)
                .Select(p => p.LPN_ID).Distinct().ToList();
            var noTaskLpnIds = _lpnIds.Except(openLpnIds).ToList();
            if (noTaskLpnIds.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("扫描托盘[{0}]无上架任务,请检查!"), string.Join(",", noTaskLpnIds)));
            }
        }

        private void SetTargetLoc()
        {
            _targetLoc = _repo.GetByID<location>(_toLoc);
        }


        /// <summary>
        /// Steps run in a fixed order: load and check the target, check pallets, normalise the
        /// target code, check the suggestion, then general putaway, confirmation, serial update and
        /// the result. SetParam and SetOption must be called first.
        /// </summary>
        public WebApiResult PutawayConfirm()
        {
            SetTargetLoc();
            //检查目标库位
            ChekTargetLoc();
            //检查托盘
            CheckLpn();

            // Must follow ChekTargetLoc, which guarantees _targetLoc is not null; CheckSuggestLoc
            // then compares against this stored code.
            _toLoc = _targetLoc.LOC;
            //检查建议库位
            CheckSuggestLoc();

            // Putaway must precede Confirm, which queries task details afresh and so sees what
            // Putaway executed.
            Putaway();

            Confirm();

            UpdateInvSerialLoc();
            return BuildProcessResult();
        }

        /// <summary>
        /// Set only by Confirm; the local of the same name in Putaway does not touch it, so
        /// PutawayTaskDetails is null until Confirm runs.
        /// </summary>
        List<putaway_task_detail> taskdetaillist;
        /// <summary>
        /// Task details handled by Confirm, read afterwards by UpdateInvSerialLoc to move serials.
        /// </summary>
        List<putaway_task_detail> confirmedTaskDetails = new List<putaway_task_detail>();
        public List<putaway_task_detail> PutawayTaskDetails
        {
            get
            {
                return taskdetaillist;
            }
        }

        /// <summary>
        /// Consumes the requested quantity across open task details, one receipt at a time, and
        /// confirms the chosen tasks per receipt. Sync errors are collected and thrown only after
        /// receipt statuses are updated.
        /// </summary>
        private void Confirm()
        {
            taskdetaillist = GetPutawayTaskDetail();
            // Reset on each call so serials are only updated for this confirmation.
            confirmedTaskDetails = new List<putaway_task_detail>();

            if (!taskdetaillist.Any())
            {
                throw new BusinessException(C.R("WebApiService_000065"));
            }

            // Null task quantities add nothing to the total; a request of 0 takes the whole total.
            var putawayQty = taskdetaillist.Sum(s => s.PUTAWAY_QTY) ?? 0;

            var tmpPutawayQty = _putawayDetailQueryDto.PUTAWAY_QTY == 0 ? putawayQty : _putawayDetailQueryDto.PUTAWAY_QTY;

            if (tmpPutawayQty > putawayQty)
            {
                throw new BusinessException(C.R("WebApiService_000064"));
            }

            // Putaway details are loaded once for all receipts and lines, then matched per receipt
            // below.
            List<string> receiptids = taskdetaillist.Select(s => s.RECEIPT_ID).Distinct().ToList();

            List<decimal> ptLineIds = taskdetaillist.Select(s => s.PT_LINE_ID).Distinct().ToList();

            List<putaway_detail> putawaydetaillist = _repo.GetByQuery<putaway_detail>(n => receiptids.Contains(n.RECEIPT_ID) && ptLineIds.Contains(n.LINE_ID));

            List<string> receiptsuccess = new List<string>();
            List<string> errormsg = new List<string>();

            foreach (string item in receiptids)
            {
                List<putaway_task_detail> tempPutawayTaskDetails = taskdetaillist.Where(w => w.RECEIPT_ID == item).ToList();
                List<decimal> lineids = tempPutawayTaskDetails.Select(s => s.PT_LINE_ID).Distinct().ToList();
                List<putaway_detail> tempPutawayDetails = putawaydetaillist.Where(d => d.RECEIPT_ID.Equals(item) && lineids.Contains(d.LINE_ID)).ToList();

                List<putaway_task_detail> execPutawayTasks = new List<putaway_task_detail>();
                List<putaway_task_detail> execTempPutawayTasks = new List<putaway_task_detail>();
                List<putaway_task_detail> noSelectTaskDetails = new List<putaway_task_detail>();

                foreach (putaway_task_detail execitem in tempPutawayTaskDetails)
                {
                    // Whole tasks are taken while the remainder covers them. For example, tasks of
                    // 4 and 4 with 6 requested take the first whole and leave 2 for the second.
                    if (tmpPutawayQty >= execitem.PUTAWAY_QTY)
                    {
                        tmpPutawayQty = CommonMethod.GetDecReduce(tmpPutawayQty, execitem.PUTAWAY_QTY);
                    }
                    else
                    {
                        // With splitting, the uncovered part (4 - 2 = 2 in the example) goes to a
                        // split-off task and the original keeps the covered part. Without it, the
                        // task quantity is cut to the remainder.
                        if (_putawayOption.IsSplit)
                        {
                            var newTask = _inboundInfoService.SplitPutawayTask(
                                tempPutawayDetails.FirstOrDefault(p => p.LINE_ID == execitem.PT_LINE_ID), execitem,
                                execitem.PUTAWAY_QTY.GetValueOrDefault() - tmpPutawayQty);
                            execTempPutawayTasks.Add(newTask);
                        }
                        else
                        {
                            execitem.PUTAWAY_QTY = tmpPutawayQty;
                        }

                        tmpPutawayQty = 0;
                    }

                    // A task aimed at another location, or at another pallet when a target pallet
                    // is given, is replaced by a rebuilt task to the target, and that rebuilt task
                    // is executed.
                    if (execitem.TO_LOC != _targetLoc.LOC || (!string.IsNullOrEmpty(_toLpnId) && execitem.TO_LPN_ID != _toLpnId))
                    {
                        var newTask = _inboundInfoService.BuildNewTask(execitem, _targetLoc.LOC, _toLpnId);
                        _inboundInfoService.ReCreatedPutawayDetailTask(tempPutawayDetails.FirstOrDefault(p => p.LINE_ID == execitem.PT_LINE_ID), execitem, newTask);
                        execPutawayTasks.Add(newTask);
                    }
                    else
                    {
                        execPutawayTasks.Add(execitem);
                    }

                    // Records the original task as handled, whether it or its rebuilt copy is
                    // executed.
                    noSelectTaskDetails.Add(execitem);

                    if (tmpPutawayQty == 0)
                    {
                        break;
                    }
                }

                // Confirmation runs once per receipt with that receipt's chosen tasks; failures
                // come back as results with IS_OK "N" rather than exceptions.
                List<SyncResult> syncResult = _inboundFunction.ExecutePutawayLineConfirm(execPutawayTasks, _whModel);
                confirmedTaskDetails.AddRange(noSelectTaskDetails);

                if (syncResult.Any(f => f.IS_OK == "N"))
                {
                    errormsg.AddRange(syncResult.Where(f => f.IS_OK == "N").Select(n => n.ERROR_MSG).Distinct().ToList());
                }

                // For assigned putaway, tasks left unchosen and split-off remainders are
                // cancelled, so no assigned leftovers stay open for this receipt.
                if (_putawayOption.IsAssign)
                {
                    if (tempPutawayTaskDetails.Count != noSelectTaskDetails.Count || execTempPutawayTasks.Count > 0)
                    {
                        execTempPutawayTasks.AddRange(tempPutawayTaskDetails.Except(noSelectTaskDetails));
                        _inboundFunction.CancelPutawayLines(execTempPutawayTasks);
                    }
                }

                // The receipt's putaway status is updated even when some lines failed, and the
                // receipt counts as processed.
                _inboundFunction.UpdateReceiptPTStatus(item, _whModel);
                receiptsuccess.Add(item);
                // Once the quantity is used up, later receipts are left untouched.
                if (tmpPutawayQty == 0)
                {
                    break;
                }
            }

            // Receipt status for the putaway step is updated for all processed receipts at once,
            // as a comma-joined list.
            _inboundCommonMethod.UpdateReceiptStatus(string.Join(",", receiptsuccess), ReceiptStep.Putaway, false, LoginUser, Quantum.FrameWorkCore.UserSession.UserContext.GetUserCookieSsid(), _whModel, false);

            // Errors from every receipt are joined into one exception, thrown after all status
            // updates.
            if (errormsg.Any())
            {
                throw new BusinessException(string.Join(",", errormsg));
            }
        }

        /// <summary>
        /// Updates inventory serials to the target location for confirmed tasks, one call per
        /// receipt, owner and SKU whose serial control check returns "Y".
        /// </summary>
        private void UpdateInvSerialLoc()
        {
            // The owner falls back to OWNER_ID when SKU_OWNER_ID is empty, so tasks without a SKU
            // owner still group under an owner.
            var group = confirmedTaskDetails.GroupBy(n => new gk<string, string, string>(n.RECEIPT_ID,
                string.IsNullOrEmpty(n.SKU_OWNER_ID) ? n.OWNER_ID : n.SKU_OWNER_ID, n.SKU_ID));
            foreach (var groupItem in group)
            {
                // Only non-empty distinct pallet ids from the group are passed, together with the
                // request's case id and the serial numbers set earlier.
                if ("Y".Equals(_inboundFunction.checkSerailControl(unity, groupItem.Key.OWNER_ID, groupItem.Key.SKU_ID)))
                {
                    _inboundFunction.ExecutePutawayTaskUpdateInvSerial(unity, groupItem.Key.RECEIPT_ID, groupItem.Key.SKU_ID,
                    groupItem.Where(w => !CommonMethod.CheckIsNull(w.LPN_ID)).Select(s => s.LPN_ID).Distinct()
                        .ToList(), _putawayDetailQueryDto.CASE_ID, _targetLoc.LOC, _serialNos);
                }
            }
        }
    }
}
