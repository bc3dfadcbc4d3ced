/*
 * Lists, loads, creates, updates and deletes area-container records. The injected base-data helper
 * does all persistence, and the CRUD repository is used only for a uniqueness lookup. Save and
 * Update both first reject a record whose container ID, area and customer ID combination already
 * belongs to a row with a different GUID. Reads come from the v_area_container_list view, while
 * writes and deletes target the area_container table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 库区容器
    /// </summary>
    public class AreaContainerService : IAreaContainerService
    {

        /// <summary>
        /// Performs every query, save and delete in this class; _crud below is used only by
        /// CheckUniqueness.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;

        public AreaContainerService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud)
        {
            this._baseDataEx = baseDataEx;
            _crud = crud;
        }
        /// <summary>
        /// 查询库区容器
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<AreaContainerQueryDTO> GetQueryModeList(SearchParameters seachParameters)
        {

            // Queries the view with equipment type "PC", an empty MercyType and no source list;
            // ToList materializes the rows before returning.
            var query = _baseDataEx.GetQueryModeList<v_area_container_list, AreaContainerQueryDTO>(seachParameters, MercyType: "", sourceList: null, EquipmentType: "PC").ToList();

            return query;
        }
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="editDTO"></param>
        /// <returns></returns>
        public AreaContainerEditDTO Save(AreaContainerEditDTO editDTO)
        {
            CheckUniqueness(editDTO);
            // The GUID is assigned only after CheckUniqueness has run, so the check compares
            // against whatever GUID the caller sent. A new record arriving with no GUID is
            // therefore rejected whenever any matching row exists. The "N" format gives 32 hex
            // digits without hyphens.
            editDTO.GUID = Guid.NewGuid().ToString("N");
            _baseDataEx.SaveModel<area_container, AreaContainerEditDTO>(editDTO, editDTO.GUID);
            return editDTO;
        }

        /// <summary>
        /// 检查唯一性
        /// </summary>
        /// <param name="editDTO"></param>
        private void CheckUniqueness(AreaContainerEditDTO editDTO)
        {
            // A matching row is a conflict only when its GUID differs from the DTO's, which lets
            // Update re-save the same record without tripping its own check.
            var query = _crud.Get<area_container>(b => b.CONTAINER_ID == editDTO.CONTAINER_ID && b.AREA == editDTO.AREA && b.CUSTOMER_ID==editDTO.CUSTOMER_ID, false);
            if (query != null && editDTO.GUID != query.GUID)
            {
                throw new Exception(string.Format(C.R("AssetsManager_000001"), editDTO.CONTAINER_ID, editDTO.AREA, editDTO.CUSTOMER_ID));
            }
        }

        /// <summary>
        /// 更新
        /// </summary>
        /// <param name="updateEditDTO"></param>
        /// <returns></returns>
        public AreaContainerEditDTO Update(AreaContainerEditDTO updateEditDTO)
        {
            CheckUniqueness(updateEditDTO);
            // Unlike Save, this keeps the caller's GUID and passes it as the key instead of
            // generating a new one.
            _baseDataEx.SaveModel<area_container, AreaContainerEditDTO>(updateEditDTO, updateEditDTO.GUID);
            return updateEditDTO;
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public bool Delete(List<string> ids)
        {
            // Deletes every row whose GUID is in ids; an empty list matches no rows, and true is
            // returned once Delete returns.
            _baseDataEx.Delete<area_container>(b => ids.Contains(b.GUID));
            return true;
        }

        /// <summary>
        /// 根据id查询库区容器
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public AreaContainerEditDTO GetAreaContainerByID(string id)
        {
            // Loads from the view rather than the table, with a one-element key array holding the
            // id.
            var dto = _baseDataEx.GetEditModel<v_area_container_list, AreaContainerEditDTO>(new object[] { id });

            return dto;
        }



    }
}
