/*
 * Maintains relay selection rules and their per-area detail lines. Rule headers are queried,
 * loaded, saved and deleted through _baseDataEx. Before a detail is saved, the code checks that
 * its area is not already used by another detail of the same rule and that the area exists and is
 * active. After that save, SortSortID renumbers the rule's SORT_ID values. Sort changes are
 * written row by row through _crud.Update, then committed once through _unitofWork. Drag saving
 * stores the SORT_ID values it is given, and a reset copies each LINE_ID back into SORT_ID.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameworkCore.BizBase;
using Quantum.FrameworkCore.Common;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service
{
    public partial class RelaySelectionService : BaseService, IRelaySelectionService
    {
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Passed to CommonMethod.AutoFillModelData, which fills entity fields before updates.
        /// </summary>
        private IWmsWorkContext _unity;

        public RelaySelectionService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
            _unity = unity;
        }

        public void AutoFillModelData<T>(T oraModel)
        {
            // The shared CommonMethod fill runs first, then the base class fill.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity, false, true, null);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <returns></returns>
        public bool Delete(List<string> ids)
        {
            // Removes every rule whose RELAY_SELECTION_ID is in ids and reports true no matter how
            // many rows matched; detail rows are not touched here.
            _baseDataEx.Delete<relay_selection_rule>(r => ids.Contains(r.RELAY_SELECTION_ID));
            return true;
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <returns></returns>
        public bool DeleteDetail(List<string> ids)
        {
            // Deleting details leaves gaps in the remaining SORT_ID values until the next
            // SortSortID or reset.
            _baseDataEx.Delete<relay_selection_rule_detail>(r => ids.Contains(r.GUID));
            return true;
        }


        /// <summary>
        /// Detail列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<RelaySelectionRuleDetailQueryDTO> GetQueryDetailModeList(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<relay_selection_rule_detail, RelaySelectionRuleDetailQueryDTO>(searchParameters, "", null, "PC");
        }
        /// <summary>
        /// 获取列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<RelaySelectionRuleQueryDTO> GetQueryModeList(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<relay_selection_rule, RelaySelectionRuleQueryDTO>(searchParameters, "", null, "PC");
        }

        public RelaySelectionRuleEditDTO GetRelaySelectionById(string id)
        {
            return _baseDataEx.GetEditModel<relay_selection_rule, RelaySelectionRuleEditDTO>(id);
        }

        public RelaySelectionRuleDetailEditDTO GetRelaySelectionDetailById(string id)
        {
            return _baseDataEx.GetEditModel<relay_selection_rule_detail, RelaySelectionRuleDetailEditDTO>(id);
        }

        /// <summary>
        /// 创建
        /// </summary>
        /// <returns></returns>
        public RelaySelectionRuleEditDTO Create(RelaySelectionRuleEditDTO model)
        {
            // A rule id can be created only once; an existing row causes an exception formatted
            // with the field label and the id.
            var oldModel = _crud.GetByID<relay_selection_rule>(model.RELAY_SELECTION_ID);
            if (oldModel != null)
            {
                throw new Exception(string.Format(C.R("Setting_000671"), C.R("RELAY_SELECTION_ID"), model.RELAY_SELECTION_ID));
            }
            _baseDataEx.SaveModel<relay_selection_rule, RelaySelectionRuleEditDTO>(model, model.RELAY_SELECTION_ID);
            return model;
        }

        /// <summary>
        /// 创建Detail
        /// </summary>
        /// <returns></returns>
        public RelaySelectionRuleDetailEditDTO CreateDetail(RelaySelectionRuleDetailEditDTO model)
        {
            //校验是否重复
            List<relay_selection_rule_detail> list = _crud.GetByQuery<relay_selection_rule_detail>(T => T.RELAY_SELECTION_ID == model.RELAY_SELECTION_ID, true, false);
            // Each area may appear only once per rule, so list holds every existing detail of the
            // same rule.
            if (list.FirstOrDefault(d => d.AREA_ID == model.AREA_ID) != null)
            {
                throw new Exception(string.Format(C.R("Setting_000671"), C.R("AREA_ID"), model.AREA_ID));
            }
            //校验是否存在
            area area = _crud.GetByID<area>(model.AREA_ID);
            // A missing area and an area whose IS_ACTIVE is anything other than "Y" are rejected
            // alike.
            if (area == null || area.IS_ACTIVE != "Y")
            {
                throw new Exception(string.Format(C.R("Setting_000672"), C.R("AREA_ID"), model.AREA_ID));
            }
            model.AREA_NAME = area.AREA_NAME;
            model.GUID = Guid.NewGuid().ToString("N");
            // The next line number is the highest existing LINE_ID plus one, for example 1, 2 and
            // 5 give 6. With no details it is 1, and a null top LINE_ID counts as 0, giving 1.
            model.LINE_ID = list.Any() ? list.OrderByDescending(g => g.LINE_ID).FirstOrDefault().LINE_ID.GetValueOrDefault() + 1 : 1;
            _baseDataEx.SaveModel<relay_selection_rule_detail, RelaySelectionRuleDetailEditDTO>(model, model.GUID);
            // Runs after the save, so the new detail, whose SORT_ID is null, sorts by its LINE_ID.
            // That is normally the largest, which puts it last.
            SortSortID(model);
            return model;
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <returns></returns>
        public RelaySelectionRuleEditDTO Update(RelaySelectionRuleEditDTO model)
        {
            // No existence check here, unlike Create; the edit model is saved under its
            // RELAY_SELECTION_ID.
            _baseDataEx.SaveModel<relay_selection_rule, RelaySelectionRuleEditDTO>(model, model.RELAY_SELECTION_ID);
            return model;
        }

        /// <summary>
        /// 编辑Detail
        /// </summary>
        /// <returns></returns>
        public RelaySelectionRuleDetailEditDTO UpdateDetail(RelaySelectionRuleDetailEditDTO model)
        {
            //校验是否重复
            relay_selection_rule_detail oldModel = _crud.GetByQuery<relay_selection_rule_detail>(T => T.RELAY_SELECTION_ID == model.RELAY_SELECTION_ID, true, false).FirstOrDefault(r => model.AREA_ID == r.AREA_ID);
            // Finding the same area is allowed only when it is this detail itself, identified by
            // GUID. Moving to an area held by another detail throws.
            if (oldModel != null && model.GUID != oldModel.GUID)
            {
                throw new Exception(string.Format(C.R("Setting_000671"), C.R("AREA_ID"), model.AREA_ID));
            }
            //校验是否存在
            area area = _crud.GetByID<area>(model.AREA_ID);
            if (area == null || area.IS_ACTIVE != "Y")
            {
                throw new Exception(string.Format(C.R("Setting_000672"), C.R("AREA_ID"), model.AREA_ID));
            }
            model.AREA_NAME = area.AREA_NAME;
            _baseDataEx.SaveModel<relay_selection_rule_detail, RelaySelectionRuleDetailEditDTO>(model, model.GUID);
            SortSortID(model);
            return model;
        }

        /// <summary>
        /// Renumbers the sort order of the rule's details 1, 2, 3... in their present order (a
        /// detail without a sort number by its line number), so a saved detail takes its place.
        /// </summary>
        private void SortSortID(RelaySelectionRuleDetailEditDTO model)
        {
            decimal sortId = 0;
            foreach (var detail in _crud.GetByQuery<relay_selection_rule_detail>(s => s.RELAY_SELECTION_ID == model.RELAY_SELECTION_ID, true, false)
                .OrderBy(o => o.SORT_ID ?? o.LINE_ID).ThenBy(o => o.LINE_ID).ToList())
            {
                detail.SORT_ID = ++sortId;
                _crud.Update(detail);
            }
            // All renumbered rows are committed together after the loop.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 保存拖动排序
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public Boolean DragSortSave(List<RelaySelectionRuleDetailQueryDTO> list)
        {
            var guids = list.Select(l => l.GUID).ToList();
            // Only details whose GUID appears in list are loaded. Each takes the SORT_ID sent by
            // the client as is, with no renumbering, so gaps or duplicates in the input are
            // stored.
            _crud.GetByQuery<relay_selection_rule_detail>(s => guids.Contains(s.GUID), true, false).ForEach(f =>
            {
                RelaySelectionRuleDetailQueryDTO model = list.FirstOrDefault(l => l.GUID == f.GUID);
                if (model != null)
                {
                    f.SORT_ID = model.SORT_ID;
                    // Fills the entity through AutoFillModelData before each update.
                    AutoFillModelData(f);
                    _crud.Update(f);
                }
            });
            // One commit covers every changed detail; the method returns true unless an exception
            // is thrown.
            _unitofWork.Commit(true);
            return true;
        } /// <summary>
          /// 重置拖动排序
          /// </summary>
          /// <param name="id"></param>
          /// <returns></returns>
        public Boolean ResetDragSort(string id)
        {
            // Every detail of the given rule gets its SORT_ID set equal to its LINE_ID, which
            // undoes any drag ordering.
            _crud.GetByQuery<relay_selection_rule_detail>(s => id == s.RELAY_SELECTION_ID, true, false).ForEach(f =>
            {
                //重置
                f.SORT_ID = f.LINE_ID;
                AutoFillModelData(f);
                _crud.Update(f);
            });
            _unitofWork.Commit(true);
            return true;
        }
    }
}
