/*
 * Declares road-order maintenance: header and detail queries, edit and save, deletes, detail
 * import, customer-id sorting and drag reordering of details. Init chooses the road order by id or
 * by entity.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IRoadOrderManageService
    {
        void Init(string roadId);
        void Init(road_order roadOrder);
        List<string> Sort(List<string> customerIds);
        List<RoadOrderQueryDTO> GetRoadOrderQueryByParam(SearchParameters searchParameters);
        List<RoadOrderDetailQueryDTO> GetRoadOrderDetailQueryDTOByParam(SearchParameters seachParameters);

        RoadOrderEditDTO GetRoadOrderById(string id);

        bool SaveRoadOrderEditDTO(RoadOrderEditDTO roadOrderEdit);

        /// <summary>
        /// Because the parameter is params object[], callers can pass the detail key as separate
        /// values.
        /// </summary>
        RoadOrderDetailEditDTO GetRoadOrderDetailEditDTOById(params object[] roadId);

        bool SaveRoadOrderDetail(RoadOrderDetailEditDTO args);

        bool DeleteRoadOrderDetail(List<RoadOrderDetailQueryDTO> validationList);

        List<SyncResult> DeleteRoadOrder(List<string> ids);
        /// <summary>
        /// Import returns untyped objects, while DeleteRoadOrder returns SyncResult rows.
        /// </summary>
        List<object> ImportRoadOrderDetail(string id, List<RoadOrderDetailImportDTO> items);

        bool DragSortSave(List<RoadOrderDetailQueryDTO> list);


    }
}
