/*
 * Runs one step of a stock count order for one detail type; subclasses supply the type, the status
 * that confirmed lines get, and a filter for which lines a location search may return. Register
 * must be called first so the shared count cache knows the order, and InvCountProcessFactory does
 * this. GetInvCountLoc walks the count's lines in rule-defined order. Confirm writes counted
 * quantities onto lines, refreshes the cached line statuses and moves the count header and its
 * step record forward. The repository is used only for reads here; the lines, header and step
 * record are changed as objects and stamped through the auto-fill service.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.DataBase;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR
{
    public abstract class InvCountProcess : IInvCountProcess
    {

        protected CacheInvCountRelatedData _invCountRelatedData;
        protected CrudRepositoryBase _repo;

        public abstract string InvCountType { get; }

        protected string InvCountId => _invCountRelatedData.OrderId;

        protected inv_count InvCount => _invCountRelatedData.GetOrder();

        public abstract int StepStatus { get; }

        public abstract QueryModel QueryModel { get; }


        /// <summary>
        /// {0} takes a sort clause built from the rule's sort rows; the two parameters are bound by
        /// name from the anonymous object.
        /// </summary>
        private readonly string GetInvCountNextLocSql = "SELECT * FROM INV_COUNT_DETAIL " +
            " JOIN LOCATION ON INV_COUNT_DETAIL.LOC = LOCATION.LOC" +
            " WHERE INV_COUNT_DETAIL.INVCOUNT_ID = @InvCountId AND INV_COUNT_DETAIL.INVCOUNT_DETAIL_TYPE = @InvCountType ORDER BY {0}";

        protected InvCountProcess(CacheInvCountRelatedData invCountRelatedData, CrudRepositoryBase repo)
        {
            _invCountRelatedData = invCountRelatedData;
            _repo = repo;
        }

        public void Register(string orderId)
        {
            _invCountRelatedData.Register(orderId);
        }

        public InvCountDetailQueryDTO GetInvCountLoc(string loc)
        {
            // Without active sort rows for the count's rule, lines are ordered by location code.
            string sortField = GetSortField() ?? "INV_COUNT_DETAIL.LOC ASC";
            string sql = string.Format(GetInvCountNextLocSql, sortField);
            var data = _repo.SqlQuery<InvCountDetailQueryDTO>(sql, new { InvCountId, InvCountType });

            if (StringHelper.IsEmpty(loc))
            {
                // With no current location, the first line in order that passes the subclass
                // filter is returned, or null.
                return data.AsQueryable().Where(QueryModel).FirstOrDefault();
            }

            // The last line with this location is the anchor, so a location with several lines
            // moves past all of them; an unknown location is rejected.
            var index = data.FindLastIndex(s => s.LOC.Equals(loc));
            if (index < 0)
            {
                throw new BusinessException(C.R("货位未匹配到"));
            }

            if (index == data.Count - 1)
            {
                // Wraps to the start: with five lines and the location at index 4, Skip(0) scans
                // from the first line. Otherwise, e.g. index 1 gives Skip(2); that scan does not
                // wrap, so null comes back when no later line passes the filter.
                index = -1;
            }

            return data.AsQueryable().Skip(index + 1).Where(QueryModel).FirstOrDefault();
        }

        private string GetSortField()
        {
            // Active sort rows of the count's rule, applied in EXECUTE_SEQ_NO order.
            var data = _repo.GetQueryableByQuery<inv_count_sort>(
                     (i) => i.INVCOUNT_RULE_ID == InvCount.INVCOUNT_RULE_ID && i.IS_ACTIVE == "Y",
                     true
                     ).OrderBy(x => x.EXECUTE_SEQ_NO).ToList();

            if (StringHelper.IsEmpty(data))
            {
                return null;
            }

            // Each row becomes TABLE.FIELD MODE, joined by commas; rows (LOCATION, A, ASC) then
            // (INV_COUNT_DETAIL, B, DESC) give "LOCATION.A ASC,INV_COUNT_DETAIL.B DESC", which
            // goes straight into ORDER BY.
            var sort = string.Join(',', data.Select(x => $"{x.TABLE_NAME}.{x.INV_COUNT_FIELD} {x.INV_COUNT_SORT_MODE}"));
            return sort;
        }

        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO _loginUser;
        /// <summary>
        /// Login user is read once per instance and reused for every line and step stamp.
        /// </summary>
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_loginUser == null)
                {
                    _loginUser = Utility.GetLoginUser();
                }
                return _loginUser;
            }
        }

        protected BaseService _baseService;
        protected BaseService AutoFillService
        {
            get
            {
                if (_baseService == null)
                {
                    _baseService = new BaseService();
                }
                return _baseService;
            }
        }

        /// <summary>
        /// Each key is a detail line and each value is its counted quantity.
        /// </summary>
        public void Confirm(Dictionary<inv_count_detail, decimal> datas)
        {
            foreach (var data in datas)
            {
                ProcessDeatail(data.Key, data.Value);
            }

            // Clearing the cached statuses after the lines change makes the header status below
            // come from the new line statuses.
            allDetailStatus = null;
            UpdateInvCountStatus();
        }

        private void ProcessDeatail(inv_count_detail detail, decimal countQty)
        {
            detail.COUNT_QTY = countQty;
            // For example, stock 10 and counted 8 give DIFF_QTY -2 and IS_DIFF Y, while counted 10
            // gives 0 and N.
            detail.DIFF_QTY = detail.COUNT_QTY - detail.INV_QTY;
            detail.COUNTED_BY = LoginUser.UserID;
            detail.COUNTED_DATE = DateTime.Now;
            detail.IS_DIFF = CommonMethod.GetDecValue(detail.DIFF_QTY) != 0 ? "Y" : "N";
            detail.INVCOUNT_STATUS_SC = StepStatus;
            AutoFillService.AutoFillModelData(detail);
        }

        /// <summary>
        /// Statuses of this count's lines: those in the cache as held in memory, plus the database
        /// values of the rest; cached per instance until the next confirm clears it.
        /// </summary>
        public List<int> AllDetailStatus
        {
            get
            {
                if (allDetailStatus == null)
                {
                    var details = _invCountRelatedData.GetDetails();
                    var lineIds = details.Select(x => x.LINE_ID).ToList();
                    allDetailStatus = _repo.GetQueryableByQuery<inv_count_detail>(
                    x => x.INVCOUNT_ID == InvCountId && x.INVCOUNT_DETAIL_TYPE == InvCountType
                           && !lineIds.Contains(x.LINE_ID),
                    false).Select(x => x.INVCOUNT_STATUS_SC).Distinct().ToList();
                    var temp = details.Select(n => n.INVCOUNT_STATUS_SC).Distinct().ToArray();
                    allDetailStatus = allDetailStatus.Union(temp).ToList();
                }

                return allDetailStatus;
            }
        }

        private List<int> allDetailStatus;

        private void UpdateInvCountStatus()
        {
            InvCount.INVCOUNT_STATUS_SC = GetInvCountStatus();
            // Step record for this step's status, taken from the count cache.
            var inv_count_status = _invCountRelatedData.GetProcess(StepStatus);
            AutoFillService.AutoFillModelData(InvCount);
            // The start time is kept from the first confirm; the end time is set only once the
            // header has reached this step's status.
            inv_count_status.EXECUTE_B_DATE = inv_count_status.EXECUTE_B_DATE ?? DateTime.Now;
            inv_count_status.EXECUTE_BY = LoginUser.UserID;
            if (InvCount.INVCOUNT_STATUS_SC == StepStatus)
            {
                inv_count_status.EXECUTE_E_DATE = DateTime.Now;
            }
            AutoFillService.AutoFillModelData(inv_count_status);
    }

        protected virtual int GetInvCountStatus()
        {
            // With at most one distinct status, or no line still New, the header takes the step
            // status; statuses New plus the step status give the step status minus 5.
            if (AllDetailStatus.Count() <= 1 || !AllDetailStatus.Any(x => x == InvCountStatus.New))
            {
                return StepStatus;
            }

            return StepStatus - 5;
        }
    }
}
