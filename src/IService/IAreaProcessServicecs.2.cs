/*
 * Declares queries over area records and their detail lines, plus create, edit and delete
 * operations that act only on the detail lines.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface IAreaProcessServicecs
    {
        List<area> Search(SearchParameters search);

        List<area_detail> SearchDetail(SearchParameters search);

        area Get(string orderId);
        /// <summary>
        /// Detail lines are addressed by area id plus a decimal line id.
        /// </summary>
        area_detail GetDetail(string areaId, decimal lineId);
        List<area_detail> GetDetails(string areaId);

        void CreateDetail(AreaDetailEditDTO editDto);

        void EditDetail(AreaDetailEditDTO editDto);


        void DeleteDetail(string areaId, decimal lineId);

        void DeleteDetails(string areaId);
    }
}
