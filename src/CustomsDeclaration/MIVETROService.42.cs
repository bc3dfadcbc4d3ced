/*
 * Builds the paged pick-detail list for picking a wave by item. Service options (wave id, task
 * ids, direction, location) narrow which pick tasks are loaded. GetWavePickTaskDetail finds those
 * tasks, loads their detail rows that are not yet Picked, lets ProcessNextLoc keep only the next
 * location when a direction is set, groups the rows by lot template, then applies the caller's
 * filter and paging. It returns one page and writes the total count back into
 * searchParameters.PageInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Log;
using SCM.WMS7.DTO.Setting;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IMLILYService
    {

        /// <summary>
        /// 按商品拣货获取拣货明细(并分组合并)
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<WavePickTaskDetailQueryDTO> GetWavePickTaskDetail(SearchParameters searchParameters)
        {
            //自动构建查询条件
            //queryModel支持多个条件用and连接即字段A=1 and 字段B=2
            var queryModel = new QueryModel();
            if (this._serviceOptions != null && !string.IsNullOrEmpty(this._serviceOptions.WAVE_ID))
            {
                // Conditions added here accumulate and are joined with AND, so wave id and task
                // ids can narrow the task list together.
                queryModel.Items.Add(new ConditionItem { Field = nameof(v_wave_pick_task_by_user.WAVE_ID), Method = QueryMethod.Equal, Value = _serviceOptions.WAVE_ID });
            }
            if (this._serviceOptions != null && this._serviceOptions.WAVE_TASK_ID_LIST != null && this._serviceOptions.WAVE_TASK_ID_LIST.Any())
            {
                queryModel.Items.Add(new ConditionItem { Field = nameof(v_wave_pick_task_by_user.TASK_ID), Method = QueryMethod.In, Value = this._serviceOptions.WAVE_TASK_ID_LIST.ToArray() });
            }
            // The wave record supplies the owner id for the barcode lookup below; with no options
            // it stays null and the owner is passed as null.
            var waveInfo = this._serviceOptions == null ? null : _repo.Get<wave>(p => p.WAVE_ID == _serviceOptions.WAVE_ID);

            // 用于扫描条码
            if (searchParameters?.QueryModel?.Items != null
                && searchParameters?.QueryModel?.Items?.FirstOrDefault(p => p.Field == "SKU_ID") != null)
            {
                // The scanned value in the caller's SKU_ID condition is a barcode. It is replaced
                // in place with the first SKU id resolved for it, so the later filter on the
                // grouped rows compares SKU ids.
                var conditionItem = searchParameters.QueryModel.Items.FirstOrDefault(p => p.Field == "SKU_ID");
                var skuNoList = CommonMethod.GetSkuIDBySkuBarcode(waveInfo?.OWNER_ID, conditionItem.Value.ToString(), this._unity);
                conditionItem.Value = skuNoList.First();
            }

            // Only the task-scoping conditions built above go to this lookup; the caller's own
            // query model is applied later, to the grouped rows.
            var wavePickUserList = GetWavePickTaskByUser(queryModel);
            if (wavePickUserList == null || !wavePickUserList.Any())
            {
                return new List<WavePickTaskDetailQueryDTO>();
            }

            var wavePickTaskIdList = wavePickUserList.Select(p => p.TASK_ID).Distinct().ToList();
            var orderStatus = new[] { OrderStatus.Picked };

            // Task ids are de-duplicated first, and rows whose pick status is Picked are left out,
            // so finished lines do not reappear.
            var wavePickDetailList = _repo.GetByQuery<v_wave_pick_task_detail_list>(p =>
            wavePickTaskIdList.Contains(p.TASK_ID) && !orderStatus.Contains((int)p.PICK_STATUS.Value), true, false);

            if (wavePickDetailList == null || !wavePickDetailList.Any())
            {
                return new List<WavePickTaskDetailQueryDTO>();
            }

            // Must run before grouping so that the groups are built only from the rows of the
            // chosen location.
            wavePickDetailList = ProcessNextLoc(wavePickDetailList);

            //拣货明细分组，并计算已拣货未确定的数量
            var joinWavePickDetailList = GroupWavePickTaskDetailByLotTemplate(wavePickDetailList);

            int totalRecords = 0;

            // The offset is (CurrentPage - 1) * PageSize, so page 3 with size 20 skips 40 rows.
            // Filtering and sorting run in memory on the grouped DTOs, not in the database.
            var result = Pagination<WavePickTaskDetailQueryDTO>.PageList(
                    joinWavePickDetailList.AsQueryable().Where(searchParameters?.QueryModel),
                    (searchParameters.PageInfo.CurrentPage - 1) * searchParameters.PageInfo.PageSize,
                    searchParameters.PageInfo.PageSize,
                    searchParameters.PageInfo.SortField,
                    searchParameters.PageInfo.SortDirection,
                    out totalRecords,
                    true).ToList();

            searchParameters.PageInfo.TotalCount = totalRecords;
            return result;
        }
        /// <summary>
	    /// 按方向筛选下一个库位的拣货明细
		/// </summary>
		/// <param name="wavePickDetailList">拣货明细列表</param>
		/// <returns>未指定方向时返回原列表，否则返回下一个库位的明细</returns>
        private List<v_wave_pick_task_detail_list> ProcessNextLoc(List<v_wave_pick_task_detail_list> wavePickDetailList)
        {
            // With no direction set, every location's rows are kept.
            if (string.IsNullOrEmpty(_serviceOptions?.IS_NEXT))
                return wavePickDetailList;
            List<string> nowLocIdList = wavePickDetailList.Select(n => n.PICK_LOC).Distinct().ToList();
            var locationService = _unity.Resolve<ILocationService>();
            // IS_NEXT holds the name or numeric value of a LocDirection member.
            var direction = (LocDirection)Enum.Parse(typeof(LocDirection), _serviceOptions.IS_NEXT);
            // The next location is computed from the distinct locations that still have open rows,
            // the current location in the options, and the direction.
            var nextLoc = locationService.CalcNextLoc(nowLocIdList, _serviceOptions.LOC, direction);

            // Only rows at that next location are returned; if none match, the result is empty.
            return wavePickDetailList.Where(n => n.PICK_LOC == nextLoc).ToList();
        }


    }
}
