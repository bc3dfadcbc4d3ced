/*
 * Builds the detail lists a wave picking task shows while it is being picked, and holds the cached
 * data and filters those lists rely on. Each public list method first runs a fixed chain of
 * checks. It then groups the cached detail rows by task, location and SKU, adds up PICKED_QTY for
 * each group, and fills in the order type from shipping_order with one batch query. Two inventory
 * lists are loaded lazily from the current pickable details and kept in fields. The filter setters
 * replace the cached detail lists in place, so they shape every later read.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Enum;
using Quantum.FrameWorkCore.EFEx.Paging;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.D;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.VO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.Exception;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        #region 拣货

        /// <summary>
        /// 获取波次拣货单明细
        /// </summary>
        /// <returns></returns>
        public List<WavePickTaskDetailQueryDTO> GetCanBindingTaskDetails()
        {
            // These checks run in order before any detail is touched, and any of them can abort
            // the call by throwing.
            TaskExist();
            CheckCanPickStatus();
            CheckTaskByUser();
            CheckBindingTaskDetailsExist();

            // Rows that share task, location, owner, SKU and pack become one row. Other fields
            // come from the group's first row. For example, two rows at the same location with
            // PICKED_QTY 3 and 2 give one row with 5, carrying the first row's SEQ_NO and LPN_ID.
            var details = CanBindingTaskDetails.GroupBy(a => new { a.TASK_ID, a.PICK_LOC, a.OWNER_ID, a.SKU_ID, a.PACK_ID })
                .Select(g => new { g.Key.TASK_ID, g.First().OWNER_ID, g.First().SKU_ID, g.First().SKU_NAME, g.First().PACK_ID, g.First().PACK_QTY, g.First().PICK_LOC, PICKED_QTY = g.Sum(s => s.PICKED_QTY), g.First().LPN_ID, g.First().SEQ_NO, g.First().SHIPPING_ORDER_ID }).Select(s => new WavePickTaskDetailQueryDTO
                {
                    TASK_ID = s.TASK_ID,
                    OWNER_ID = s.OWNER_ID,
                    SKU_ID = s.SKU_ID,
                    SKU_NAME = s.SKU_NAME,
                    PACK_ID = s.PACK_ID,
                    PACK_QTY = s.PACK_QTY,
                    PICK_LOC = s.PICK_LOC,
                    PICKED_QTY = s.PICKED_QTY,
                    LPN_ID = s.LPN_ID,
                    SEQ_NO = s.SEQ_NO,
                    SHIPPING_ORDER_ID = s.SHIPPING_ORDER_ID
                }).ToList();

            // With a current location set, the list is narrowed in one of three modes: the rows
            // before it, the rows after it, or the location alone.
            if (!string.IsNullOrEmpty(_nowLoc))
            {
                if (_IsPreLoc)
                {
                    // If several grouped rows share the location, the first row's SEQ_NO is the
                    // reference point.
                    var nowTaskData = details.FirstOrDefault(f => f.PICK_LOC == _nowLoc);
                    if (nowTaskData != null && details.Any(a => a.SEQ_NO < nowTaskData.SEQ_NO))
                    {
                        // For SEQ_NO 1, 2 and 3 with the current location at 3, rows 1 and 2 are
                        // kept and are later returned in ascending order.
                        details = details.Where(w => w.SEQ_NO < nowTaskData.SEQ_NO).ToList();
                    }
                    else
                    {
                        // When the location is not found or nothing comes before it, every row is
                        // returned in descending SEQ_NO order. This early return skips
                        // SetOrderType, so ORDER_TYPE_SC stays unset on this path.
                        return new List<WavePickTaskDetailQueryDTO>(details.OrderByDescending(o => o.SEQ_NO));
                    }
                }
                else if (_IsNextLoc)
                {
                    var nowTaskData = details.FirstOrDefault(f => f.PICK_LOC == _nowLoc);
                    // When the location is not found or nothing comes after it, the list is left
                    // whole.
                    if (nowTaskData != null && details.Any(a => a.SEQ_NO > nowTaskData.SEQ_NO))
                    {
                        details = details.Where(w => w.SEQ_NO > nowTaskData.SEQ_NO).ToList();
                    }
                }
                else
                {
                    // With neither flag set, only the rows at the current location remain, and the
                    // result may be empty.
                    details = details.Where(w => w.PICK_LOC == _nowLoc).ToList();
                }
            }
            // 设置销售单类型
            SetOrderType(details);

            return new List<WavePickTaskDetailQueryDTO>(details.OrderBy(o => o.SEQ_NO));
        }

        /// <summary>
        /// 设置销售单类型
        /// </summary>
        /// <param name="datas"></param>
        private void SetOrderType(List<WavePickTaskDetailQueryDTO> datas)
        {
            var orderids = datas.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            // A single query fetches every referenced order, and the rows are then matched in
            // memory.
            var orders = _repo.GetByQuery<shipping_order>(q => orderids.Contains(q.SHIPPING_ORDER_ID)).ToList();
            foreach (var item in datas)
            {
                var model = orders.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                // A row with no matching order keeps whatever ORDER_TYPE_SC it already had.
                if (model is not null)
                {
                    item.ORDER_TYPE_SC = model.ORDER_TYPE_SC;
                }
            }
        }
        #endregion

        #region 拣货辊道

        /// <summary>
        /// 获取清空辊道
        /// </summary>
        /// <returns></returns>
        public List<WavePickTaskDetailQueryDTO> GetZeroTaskDetails()
        {
            TaskExist();
            CheckCanPickStatus();
            CheckTaskByUser();
            CheckTaskDetailsExist();

            // This overwrites the shared _ownerId with the task's owner, and the sku_udf lookup
            // below depends on it.
            _ownerId = _canPickTaskData.OWNER_ID;
            List<string> skuIds = CanPickTaskDetails.Select(n => n.SKU_ID).Distinct().ToList();
            List<sku_udf> skuUdfList = _repo.GetByQuery<sku_udf>(n => n.OWNER_ID == _ownerId && skuIds.Contains(n.SKU_ID));


            // PACK_ID is not part of this key, so different packs of one SKU at one location merge
            // into a single row, and PACK_ID is left unset.
            var details = CanPickTaskDetails.GroupBy(a => new { a.TASK_ID, a.PICK_LOC, a.OWNER_ID, a.SKU_ID })
                .Select(g => new WavePickTaskDetailQueryDTO
                {
                    TASK_ID = g.Key.TASK_ID,
                    OWNER_ID = g.Key.OWNER_ID,
                    SKU_ID = g.Key.SKU_ID,
                    SKU_NAME = g.First().SKU_NAME,
                    PACK_QTY = g.First().PACK_QTY,
                    PICK_LOC = g.Key.PICK_LOC,
                    PICKED_QTY = g.Sum(s => s.PICKED_QTY),
                    LPN_ID = g.First().LPN_ID,
                    SEQ_NO = g.First().SEQ_NO,
                    CUSTOMER_ID = g.First().CUSTOMER_ID,
                    CUSTOMER_NAME = g.First().CUSTOMER_NAME,
                    SHIPPING_ORDER_ID = g.First().SHIPPING_ORDER_ID,
                    SKU_UDF5 = skuUdfList.FirstOrDefault(n => n.SKU_ID == g.Key.SKU_ID) == null ? "" : skuUdfList.FirstOrDefault(n => n.SKU_ID == g.Key.SKU_ID).SKU_UDF5,
                }).ToList();

            // 设置销售单类型
            SetOrderType(details);

            return new List<WavePickTaskDetailQueryDTO>(details.OrderBy(o => o.SEQ_NO));
        }
        #endregion

        /// <summary>
        /// The list is loaded from the current CanPickTaskDetails on the first read only. Setting
        /// it to null forces a reload on the next read.
        /// </summary>
        private List<inv_lot_loc_lpn_case> InvDatas
        {
            get
            {
                if (_invDatas == null)
                {
                    var lotids = CanPickTaskDetails.Select(s => s.LOT).Distinct().ToList();
                    var locs = CanPickTaskDetails.Select(s => s.PICK_LOC).Distinct().ToList();
                    var caseids = CanPickTaskDetails.Select(s => s.CASE_ID).Distinct().ToList();
                    var lpnids = CanPickTaskDetails.Select(s => s.LPN_ID).Distinct().ToList();
                    // Including "N/A" also matches inventory rows whose LPN_ID is "N/A", even when
                    // no detail row uses it.
                    if (!lpnids.Contains("N/A"))
                    {
                        lpnids.Add("N/A");
                    }
                    // Each column is tested against its own distinct set. A row can therefore
                    // match with a lot, location, case and LPN that never occur together in one
                    // detail row.
                    _invDatas = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(q => lotids.Contains(q.LOT) &&
                        locs.Contains(q.LOC) && caseids.Contains(q.CASE_ID) && lpnids.Contains(q.LPN_ID), false).ToList();
                }

                return _invDatas;
            }
            set
            {
                _invDatas = value;
            }
        }

        /// <summary>
        /// It matches rows the same way as InvDatas, but reads the vinventory view without
        /// tracking, and no setter is shown for it.
        /// </summary>
        private List<vinventory> InvReadDatas
        {
            get
            {
                if (_invReadDatas == null)
                {
                    var lotids = CanPickTaskDetails.Select(s => s.LOT).Distinct().ToList();
                    var locs = CanPickTaskDetails.Select(s => s.PICK_LOC).Distinct().ToList();
                    var caseids = CanPickTaskDetails.Select(s => s.CASE_ID).Distinct().ToList();
                    var lpnids = CanPickTaskDetails.Select(s => s.LPN_ID).Distinct().ToList();
                    if (!lpnids.Contains("N/A"))
                    {
                        lpnids.Add("N/A");
                    }
                    _invReadDatas = _repo.GetQueryableByQuery<vinventory>(q => lotids.Contains(q.LOT) &&
                        locs.Contains(q.LOC) && caseids.Contains(q.CASE_ID) && lpnids.Contains(q.LPN_ID), false).AsNoTracking().ToList();
                }

                return _invReadDatas;
            }
        }

        /// <summary>
        /// 设置自动拣货根据sku查询条件
        /// </summary>
        public void SetFilterTaskDetails(QueryModel query)
        {
            if (query != null)
            {
                _query = query;
                // The query applies to the current list, so repeated calls narrow it further. An
                // inventory list that has already been loaded is not rebuilt, so call this before
                // the first read of InvDatas or InvReadDatas.
                _canPickTaskDetails = CanPickTaskDetails.AsQueryable().Where(query).ToList();
            }
        }

        public void SetFilterBingdingTaskDetails(QueryModel query)
        {
            if (query != null)
            {
                // A null query leaves the binding list unchanged.
                _canBindingTaskDetails = CanBindingTaskDetails.AsQueryable().Where(query).ToList();
            }
        }

        public void SetPickDetailsAuthority(QueryModel query = null)
        {
            // A fresh SearchParameters is used, so every call replaces any earlier condition. A
            // null query leaves an empty condition in place.
            SearchParameters parametersEx = new();
            if(query != null)
            {
                parametersEx.QueryModel.Items.AddRange(query.Items);
            }
            detailCondition = parametersEx.QueryModel;
        }

        private void CheckTaskByUser()
        {
            // The check fails only when checking is enabled, the task has an assignee, and that
            // assignee is not the logged-in user. An unassigned task passes.
            if (_isCheckNowUser && _canPickTaskData.ASSIGN_BY != null && _canPickTaskData.ASSIGN_BY != LoginUser.UserID)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000007"));
            }
        }

        private void CheckProvideStatus()
        {
            // Any status other than Provide throws.
            if (_canPickTaskData.TASK_STATUS != WaveTaskStatus.Provide)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000008"));
            }
        }
    }
}
