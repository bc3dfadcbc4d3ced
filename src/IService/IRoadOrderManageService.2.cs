/*
 * Declares management of road orders and their detail lines: paged queries, load and save,
 * deletion, import of detail rows, saving a drag-sorted detail order and sorting customer ids.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IRoadOrderManageService
    {
        List<RoadOrderQueryDTO> GetRoadOrderQueryByParam(SearchParameters searchParameters);
        List<RoadOrderDetailQueryDTO> GetRoadOrderDetailQueryDTOByParam(SearchParameters seachParameters);

        RoadOrderEditDTO GetRoadOrderById(string id);
        bool SaveRoadOrderEditDTO(RoadOrderEditDTO roadOrderEdit);

        /// <summary>
        /// The key is a params object array, so its parts can be passed as separate arguments.
        /// </summary>
        RoadOrderDetailEditDTO GetRoadOrderDetailEditDTOById(params object[] roadId);
        bool SaveRoadOrderDetail(RoadOrderDetailEditDTO args);
        bool DeleteRoadOrderDetail(List<RoadOrderDetailQueryDTO> validationList);
        List<SyncResult> DeleteRoadOrder(List<string> ids);
        List<object> ImportRoadOrderDetail(string id, List<RoadOrderDetailImportDTO> items);
        bool DragSortSave(List<RoadOrderDetailQueryDTO> list);

        /// <summary>
        /// Init is overloaded for an id or an already loaded road_order.
        /// </summary>
        void Init(string roadId);
        void Init(Model.Models.road_order roadOrder);
        /// <summary>
        /// Takes and returns lists of customer ids.
        /// </summary>
        List<string> Sort(List<string> customerIds);
    }
}
