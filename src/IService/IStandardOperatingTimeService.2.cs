/*
 * Declares read, create, edit and delete for standard_working_hours headers and their details.
 * Create and CreateDetail return a string. Details are fetched by orderId, or one at a time by
 * guid, and deleted either by id (DeleteDetails) or by guid (DeleteDetail).
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IStandardOperatingTimeService
    {
        List<standard_working_hours> Search(SearchParameters search);
        standard_working_hours Get(string id);
        string Create(StandardOperatingTimeEditDTO dto);
        void Edit(StandardOperatingTimeEditDTO dto);
        void Delete(string id);

        List<standard_working_hours_detail> SearchDetail(SearchParameters search);
        List<standard_working_hours_detail> GetDetails(string orderId);
        standard_working_hours_detail GetDetail(string guid);
        string CreateDetail(StandardWorkingHoursDetailEditDTO dto);
        void EditDetail(StandardWorkingHoursDetailEditDTO dto);
        void DeleteDetails(string id);
        void DeleteDetail(string guid);
    }
}
