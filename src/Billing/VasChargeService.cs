/*
 * Saves value-added-service charge orders (vas_charge), with their status rows and detail lines.
 * Each write either goes straight through the repository, with a commit per order, or is queued on
 * a wrapping unit of work for the caller to commit; the isCommit flag set by SetIsCommit picks the
 * mode. SaveVasCharge takes a batch of orders. It collects each order's failures into one returned
 * string rather than stopping the batch. Init must come before Details or SaveVasChargeDetails,
 * because both read the order it sets. SaveVasChargeDetails appends lines after the highest line
 * number the order already has.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Biling;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Others;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.DAL;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Others.SCMCommonSet;

namespace SCM.WMS7.Service.Billing
{
    public class VasChargeService : BaseService, IVasChargeService
    {
        private BaseService _baseService = new BaseService();

        /// <summary>
        /// Issues the IDs of new charge orders from the "VAS_CHARGE" sequence.
        /// </summary>
        private NextNumGenService _nextNumberGenService;

        protected readonly IWmsWorkContext _unity;

        protected readonly CrudRepositoryBase _crud;

        protected readonly UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// Defaults to false, so unless SetIsCommit(true) is called, writes go to _unitofWorkWrap
        /// and nothing is committed by this service.
        /// </summary>
        private bool isCommit = false;

        /// <summary>
        /// Collects the inserts and deletes made in deferred mode, for the caller's commit.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;

        /// <summary>
        /// The current order, set by Init; Details and SaveVasChargeDetails read its VAS_CHARGE_ID.
        /// </summary>
        private vas_charge order;

        /// <summary>The work context, repository, units of work and number generator the methods use, from the container.</summary>
        public VasChargeService(IWmsWorkContext unity, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap, NextNumGenService nextNumberGenService)
        {
            _unity = unity;
            _crud = crud;
            _unitofWork = unitofWork;
            _unitofWorkWrap = unitofWorkWrap;
            _nextNumberGenService = nextNumberGenService;
        }

        /// <summary>
        /// Cache of the current order's detail lines; null means they have not been loaded yet.
        /// </summary>
        private List<vas_charge_detail> details;

        public List<vas_charge_detail> Details
        {
            get
            {
                // Loads the lines once per Init. If the query returns null, an empty list is
                // cached instead, so this property never returns null. Lines inserted later
                // through this service are not added to the cache.
                details = details ?? _crud.GetByQuery<vas_charge_detail>(n=>n.VAS_CHARGE_ID==order.VAS_CHARGE_ID)??new List<vas_charge_detail>();
                return details;
            }
        }

        /// <summary>
        /// Sets the order that the detail methods work on; call it before Details or
        /// SaveVasChargeDetails.
        /// </summary>
        public void Init(vas_charge vasCharge)
        {
            order = vasCharge;
            // Clears the cached lines so a previous order's details are not reused.
            Reset();
        }

        private void Reset()
        {
            details = null;
        }

        public void SetIsCommit(bool isAutoCommit)
        {
            isCommit = isAutoCommit;
        }

        //检查当前单据是否已经同步计费
        private void CheckSyncBillingVasCharge(vas_charge vasCharge)
        {
            // Throws a business error naming the order unless its status is the Billing value of
            // VasChargeStatus.
            if (vasCharge.VAS_CHARGE_STATUS != (decimal)(VasChargeStatus.Billing))
            {
                throw new BusinessException(string.Format(C.R("Billing_000045"), vasCharge.VAS_CHARGE_ID));
            }
        }

        /// <summary>
        /// For each DTO, updates an order that is still New or creates one, replaces its detail
        /// lines, commits in commit mode, and can submit the order for examination. It returns the
        /// error messages joined together, or an empty string when every order succeeded.
        /// </summary>
        public string SaveVasCharge(List<VasChargeEditDTO> vasChargs,bool IsExamine)
        {
            // Marks which of the generated status rows gets the executor and the start time.
            int processStateNew = ProcessStatus.New;
            string result = string.Empty;
            List<SyncResult> error = new List<SyncResult>();
            var config = this._unity.Resolve<WHConfigQueryDTO>();
            var user = UserContext.GetLoginUser();

            foreach (VasChargeEditDTO item in vasChargs)
            {
                try
                {
                    // Taken before this order's work, so a growth in error.Count shows the order
                    // failed and blocks the examine step.
                    int errorCountBefore = error.Count;
                    vas_charge vasCharge;
                    //更新已经存在的状态单据
                    if (!string.IsNullOrEmpty(item.VAS_CHARGE_ID))
                    {
                        // If no row has this ID, nothing is mapped here, but the detail step below
                        // still runs under the given ID.
                        vasCharge = _crud.GetByID<vas_charge>(item.VAS_CHARGE_ID);
                        if (vasCharge != null)
                        {
                            //判断是否新建状态
                            if (vasCharge.VAS_CHARGE_STATUS != (decimal)(ProcessStatus.New))
                            {
                                // An order past New is rejected whole: its details are left
                                // untouched and it is not examined.
                                error.Add(new SyncResult {ERROR_MSG = string.Format("{0},{1}，{2}!", item.VAS_CHARGE_ID, C.R("Billing_000046"), C.R("Billing_000047")), IS_OK = "N"});
                                continue;
                            }
                            // Maps onto the loaded entity, so columns outside the mapping keep
                            // their stored values.
                            WmsAutoMapper.Mapper.Map<VasChargeEditDTO, vas_charge>(item, vasCharge);
                            // Set after the mapping so a status carried by the DTO cannot override
                            // it.
                            vasCharge.VAS_CHARGE_STATUS = (decimal)(CommonStatus.New);
                            //用户设置值，简单验证
                            CommonMethod.AutoFillModelData(vasCharge, this._unity);
                            base.AutoFillModelData(vasCharge);
                        }
                    }
                    //新建单据
                    else
                    {
                        var vasCharge_ = new vas_charge();
                        // The new ID is written back to the DTO so the detail and examine steps
                        // below use it.
                        vasCharge_.VAS_CHARGE_ID = _unity.CR<NextNumGenService>(_nextNumberGenService).GenNextNumStr("VAS_CHARGE");
                        item.VAS_CHARGE_ID = vasCharge_.VAS_CHARGE_ID;
                        item.VAS_CHARGE_STATUS = CommonStatus.New;
                        WmsAutoMapper.Mapper.Map<VasChargeEditDTO, vas_charge>(item, vasCharge_);
                        // DateTime.MinValue is the unset default, so today is used. Either way the
                        // time is cut off by the string round trip, so 14:30 on a day becomes
                        // midnight of that day.
                        if (item.VAS_BILLING_DATE == DateTime.MinValue)
                        {
                            vasCharge_.VAS_BILLING_DATE = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                        }
                        else
                        {
                            vasCharge_.VAS_BILLING_DATE = Convert.ToDateTime(item.VAS_BILLING_DATE.ToString("yyyy-MM-dd"));
                        }

                        AutoFillModelData(vasCharge_);
                        if (isCommit)
                        {
                            _crud.Insert(vasCharge_);
                        }
                        else
                        {
                            _unitofWorkWrap.Insert(vasCharge_);
                        }

                        var myUser = UserContext.GetLoginUser();
                        // One status row per VasChargeStatus code, with the code's key used as
                        // both STATUS and SEQ_NO. A key that is not integer text makes int.Parse
                        // throw, which fails the order.
                        foreach (var statusItem in CommonMethod.GetSysCodeDictonary("VasChargeStatus", _unity,null))
                        {
                            var vasChargeStatus = new vas_charge_status
                            {
                                GUID = Guid.NewGuid().ToString("N"),
                                WH_ID = config.WH_GID,
                                VAS_CHARGE_ID = vasCharge_.VAS_CHARGE_ID,
                                STATUS = int.Parse(statusItem.Key),
                                STATUS_NAME = statusItem.Value,
                                SEQ_NO = int.Parse(statusItem.Key),
                            };
                            // Only the New stage is stamped as executed now by the current user;
                            // later stages are left blank.
                            if (vasChargeStatus.STATUS == processStateNew)
                            {
                                vasChargeStatus.EXECUTE_BY = myUser.UserID;
                                vasChargeStatus.EXECUTE_B_DATE = DateTime.Now;
                            }
                            AutoFillModelData(vasChargeStatus);
                            if (isCommit)
                            {
                                _crud.Insert(vasChargeStatus);
                            }
                            else
                            {
                                _unitofWorkWrap.Insert(vasChargeStatus);
                            }
                        }
                    }

                    //更新费用详情
                    if (item.DetailList.Count > 0)
                    {
                        //先删除老的明细
                        if (isCommit)
                        {
                            // Old lines are deleted first so the DTO's list replaces them. An
                            // empty DetailList skips this step and keeps the existing lines.
                            _crud.Delete<vas_charge_detail>(q => q.VAS_CHARGE_ID == item.VAS_CHARGE_ID);
                        }
                        else
                        {
                            // In deferred mode the same delete is expressed as a query model with
                            // an equals condition on the order ID.
                            _unitofWorkWrap.BatchDelete<vas_charge_detail>(new QueryModel()
                            {
                                Items = new List<ConditionItem>()
                                {
                                    new ConditionItem()
                                    {
                                        Field = "VAS_CHARGE_ID",
                                        Method = QueryMethod.Equals,
                                        Value = item.VAS_CHARGE_ID,
                                    }
                                }
                            });
                        }

                        // Lines are renumbered from 1 in input order, and rejected lines take no
                        // number: of three lines where the second fails, the others get 1 and 2.
                        int line = 0;
                        foreach (var detailItem in item.DetailList)
                        {
                            // A manual line (IS_BYRATE "N") needs a non-zero unit price and total.
                            // Otherwise only that line is skipped and an error is recorded.
                            if (!string.IsNullOrEmpty(detailItem.IS_BYRATE) && detailItem.IS_BYRATE == "N")
                            {
                                //需要判断自动录入的费用
                                if (CommonMethod.GetDecValue(detailItem.UNIT_PRICE) == decimal.Zero ||
                                    CommonMethod.GetDecValue(detailItem.TOTAL_AMOUNT) == decimal.Zero)
                                {
                                    error.Add(new SyncResult
                                    {
                                        ERROR_MSG = string.Format("{0}," + C.R("LINE_ID") + ":{1}," + C.R("Billing_000048") + "，" + C.R("Billing_000049"), item.VAS_CHARGE_ID, detailItem.LINE_ID),
                                        IS_OK = "N"
                                    });
                                    continue;
                                }
                            }

                            //更新新的费用
                            var detail = new vas_charge_detail();
                            WmsAutoMapper.Mapper.Map<VasChargeDetailEditDTO, vas_charge_detail>(detailItem, detail);
                            detail.VAS_CHARGE_ID = item.VAS_CHARGE_ID;
                            //自动赋值
                            AutoFillModelData(detail);
                            // Set after AutoFillModelData, so it replaces any line number filled
                            // in there or mapped from the DTO.
                            detail.LINE_ID = (++line);
                            if (isCommit)
                            {
                                _crud.Insert(detail);
                            }
                            else
                            {
                                _unitofWorkWrap.Insert(detail);
                            }
                        }
                    }

                    if (isCommit)
                    {
                        // Commits once per order, so orders saved earlier stay saved if a later
                        // one fails.
                        _unitofWork.Commit(true);
                    }

                    //直接审核
                    if (IsExamine && error.Count <= errorCountBefore)
                    {
                        _unity.Resolve<BillingService>()
                            .UpdateVasChargeStatus(new List<string>() { item.VAS_CHARGE_ID }, ProcessStatus.Processing, true);
                    }
                }
                catch (Exception ex)
                {
                    // Records the failure and goes on to the next order.
                    error.Add(new SyncResult {ERROR_MSG = ex.Message, IS_OK = "N"});
                }
            }

            if (error.Count > 0)
            {
                // Messages are appended with no separator between them.
                error.ForEach(m => { result += m.ERROR_MSG; });
            }

            return result;
        }

        /// <summary>
        /// Applies the same manual-line rule as SaveVasCharge, but throws, which stops the whole
        /// call.
        /// </summary>
        private void CheckIsByRate(VasChargeDetailEditDTO detailItem)
        {
            if (!string.IsNullOrEmpty(detailItem.IS_BYRATE) && detailItem.IS_BYRATE == "N")
            {
                //需要判断自动录入的费用
                if (CommonMethod.GetDecValue(detailItem.UNIT_PRICE) == decimal.Zero ||
                    CommonMethod.GetDecValue(detailItem.TOTAL_AMOUNT) == decimal.Zero)
                {
                    throw new BusinessException(string.Format("{0}," + C.R("LINE_ID") + ":{1}," + C.R("Billing_000048") + "，" + C.R("Billing_000049"), detailItem.VAS_CHARGE_ID,
                        detailItem.LINE_ID));
                }
            }
        }

        /// <summary>
        /// Appends lines to the order set by Init. A null or empty list does nothing.
        /// </summary>
        public void SaveVasChargeDetails(List<VasChargeDetailEditDTO> vasChargeDetails)
        {
            if (vasChargeDetails == null || !vasChargeDetails.Any())
            {
                return;
            }
            //最大的计费行
            decimal maxLineIndex = this.Details == null || !this.Details.Any() ? decimal.One : this.Details.Max(p => p.LINE_ID) + decimal.One;

            foreach (var detailItem in vasChargeDetails)
            {
                // A failing line throws before the commit at the end, so this method commits
                // nothing for the batch.
                CheckIsByRate(detailItem);

                var vasChargeDetailModel = new vas_charge_detail();
                WmsAutoMapper.Mapper.Map<VasChargeDetailEditDTO, vas_charge_detail>(detailItem, vasChargeDetailModel);
                // The order from Init overrides any order ID in the DTO.
                vasChargeDetailModel.VAS_CHARGE_ID = order.VAS_CHARGE_ID;
                vasChargeDetailModel.LINE_ID = maxLineIndex++;
                AutoFillModelData(vasChargeDetailModel);

                if (isCommit)
                {
                    _crud.Insert(vasChargeDetailModel);
                }
                else
                {
                    _unitofWorkWrap.Insert(vasChargeDetailModel);
                }
            }

            if (isCommit)
            {
                // One commit covers all the appended lines.
                _unitofWork.Commit(true);
            }
        }
    }
}
