/*
 * Manages putaway_strategy_sort rows keyed by a strategy id plus a LINE_ID: paged search, loading
 * one row as an edit DTO, and create, edit and batch delete, each committed at once through the
 * unit of work. Create numbers new rows itself, one past the strategy's highest line. Edit loads
 * the row by its composite key into _putawayStrategySort, throws when it is missing, then maps the
 * DTO over it and commits.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;

namespace SCM.WMS7.Service.Setting
{
    /// <summary>
    /// 上架策略排序服务
    /// </summary>
    public class PutawayStrategySortService : IPutawayStrategySortService
    {
        private Quantum.Framework.IWmsWorkContext _unity;
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitofWork;
        /// <summary>Takes the services the fields name from the container (the class had no constructor).</summary>
        public PutawayStrategySortService(Quantum.Framework.IWmsWorkContext unity, BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitofWork)
            => (_unity, _baseDataEx, _crud, _unitofWork) = (unity, baseDataEx, crud, unitofWork);

        private putaway_strategy_sort _putawayStrategySort;

        public List<putaway_strategy_sort> Search(SearchParameters searchParameters)
        {
            return _crud.GetByPage<putaway_strategy_sort>(searchParameters).ToList();
        }

        public PutawayStrategySortEditDTO GetEditDtoById(string putawayStrategyId, decimal lineId)
        {
            SetPutawayStrategySort(putawayStrategyId, lineId);
            return WmsAutoMapper.Mapper.Map<putaway_strategy_sort, PutawayStrategySortEditDTO>(_putawayStrategySort, new PutawayStrategySortEditDTO());
        }

        public void Create(PutawayStrategySortEditDTO editDto)
        {
            _putawayStrategySort = new putaway_strategy_sort();
            WmsAutoMapper.Mapper.Map<PutawayStrategySortEditDTO, putaway_strategy_sort>(editDto, _putawayStrategySort);

            // Set after mapping, so any LINE_ID in the DTO is replaced by the generated one.
            _putawayStrategySort.LINE_ID = GetSortLineId(editDto.PUTAWAY_STRATEGY_ID);

            CommonMethod.AutoFillModelData(_putawayStrategySort, _unity);
            _crud.Insert(_putawayStrategySort);

            _unitofWork.Commit(true);
        }

        public void Edit(PutawayStrategySortEditDTO editDto)
        {
            SetPutawayStrategySort(editDto.PUTAWAY_STRATEGY_ID, editDto.LINE_ID);
            CheckNoExist();
            WmsAutoMapper.Mapper.Map<PutawayStrategySortEditDTO, putaway_strategy_sort>(editDto, _putawayStrategySort);
            CommonMethod.AutoFillModelData(_putawayStrategySort, _unity);

            // As in Edit of the rule sort service, no Update call is made; the commit saves the
            // changes mapped onto the loaded row.
            _unitofWork.Commit(true);
        }

        public void Delete(string putawayStrategyId, List<decimal> lineIds)
        {
            // Both conditions must hold, so only the listed lines of this one strategy are removed
            // and the same line numbers under other strategies stay.
            _crud.BatchDelete<putaway_strategy_sort>(n => n.PUTAWAY_STRATEGY_ID == putawayStrategyId && lineIds.Contains(n.LINE_ID));
            _unitofWork.Commit(true);
        }

        private void SetPutawayStrategySort(string putawayStrategyId, decimal lineId)
        {
            _putawayStrategySort = _crud.GetByID<putaway_strategy_sort>(putawayStrategyId, lineId);
        }

        private decimal GetSortLineId(string putawayStrategyId)
        {
            var listPutApwayStrategySorts = _crud.GetByQuery<putaway_strategy_sort>(n => n.PUTAWAY_STRATEGY_ID == putawayStrategyId);
            if (!listPutApwayStrategySorts.Any())
                return 1;
            else
                return listPutApwayStrategySorts.Max(n => n.LINE_ID) + 1;
        }

        private void CheckNoExist()
        {
            if (_putawayStrategySort == null)
                throw new BusinessException(C.R("Outbound_000006"));
        }
    }
}
