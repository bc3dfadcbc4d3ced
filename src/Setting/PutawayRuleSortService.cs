/*
 * Manages putaway_rule_sort rows keyed by a GUID: paged search, loading one row as an edit DTO,
 * and creating, editing and batch-deleting rows, with each write committed at once through the
 * unit of work. The _putawayRuleSort field holds the row the current call works on;
 * SetPutawayRuleSort loads it and CheckNoExist stops Edit when the row is missing.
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
    /// 上架依据排序服务
    /// </summary>
    public class PutawayRuleSortService : IPutawayRuleSortService
    {
        private Quantum.Framework.IWmsWorkContext _unity;
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public PutawayRuleSortService(Quantum.Framework.IWmsWorkContext unity, BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork)
        {
            this._unity = unity;
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitofWork;
        }

        private putaway_rule_sort _putawayRuleSort;

        public List<putaway_rule_sort> Search(SearchParameters searchParameters)
        {
            return _crud.GetByPage<putaway_rule_sort>(searchParameters).ToList();
        }

        public PutawayRuleSortEditDTO GetEditDtoById(string guId)
        {
            SetPutawayRuleSort(guId);
            return WmsAutoMapper.Mapper.Map<putaway_rule_sort, PutawayRuleSortEditDTO>(_putawayRuleSort, new PutawayRuleSortEditDTO());
        }

        public void Create(PutawayRuleSortEditDTO editDto)
        {
            _putawayRuleSort = new putaway_rule_sort();
            WmsAutoMapper.Mapper.Map<PutawayRuleSortEditDTO, putaway_rule_sort>(editDto, _putawayRuleSort);

            // The key is always a new GUID set after mapping, so any GUID in the DTO is
            // overwritten.
            _putawayRuleSort.GUID = Guid.NewGuid().ToString();
            CommonMethod.AutoFillModelData(_putawayRuleSort, _unity);
            _crud.Insert(_putawayRuleSort);

            _unitofWork.Commit(true);
        }

        public void Edit(PutawayRuleSortEditDTO editDto)
        {
            SetPutawayRuleSort(editDto.GUID);
            CheckNoExist();
            // Maps onto the loaded instance and commits with no Update call, so the save relies on
            // the commit picking up the changes made to that instance.
            WmsAutoMapper.Mapper.Map<PutawayRuleSortEditDTO, putaway_rule_sort>(editDto, _putawayRuleSort);
            CommonMethod.AutoFillModelData(_putawayRuleSort, _unity);

            _unitofWork.Commit(true);
        }

        public void Delete(List<string> guIds)
        {
            // Deletes every row whose GUID is in the list in one batch; an empty list matches no
            // rows.
            _crud.BatchDelete<putaway_rule_sort>(n => guIds.Contains(n.GUID));
            _unitofWork.Commit(true);
        }

        private void SetPutawayRuleSort(string guid)
        {
            _putawayRuleSort = _crud.GetByID<putaway_rule_sort>(guid);
        }

        private void CheckNoExist()
        {
            if (_putawayRuleSort == null)
                throw new BusinessException(C.R("Outbound_000006"));
        }
    }
}
