/*
 * Declares the maintenance tracking contract: header create, edit, delete and cancel, detail lines
 * keyed by tracking id and an int line id, and searches over several v_ view types. SetParam
 * stores an id and an optional entity on the instance. CheckOrderExist and CheckOrderStatus have
 * no parameters, so that stored state is their only input from this interface.
 */
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Base.Maintenance;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using SCM.Contract.WMS7.Interfaces.Maintenance;

namespace SCM.WMS7.Service.IService
{
    public interface IMaintenanceTrackingService
    {
        /// <summary>
        /// order defaults to null, so SetParam(id) supplies only the id.
        /// </summary>
        void SetParam(string id, maintenance_tracking order = null);

        void CheckOrderExist();

        void CheckOrderStatus();

        string Create(MaintenanceTrackingEditDTO editModel);

        /// <summary>
        /// Delete and Cancel return SyncResult lists, while DeleteDetail below returns void.
        /// </summary>
        List<SyncResult> Delete(List<string> ids);

        List<SyncResult> Cancel(List<string> ids);

        void Edit(MaintenanceTrackingEditDTO editModel);

        List<v_maintenance_tracking_list> Search(SearchParameters searchParameters);

        List<v_maintenance_tracking_info_list> SearchInfo(SearchParameters searchParameters);

        maintenance_tracking GetModelById(string id);

        MaintenanceTrackingEditDTO GetEditDtoById(string id);

        MaintenanceTrackingDetailEditDTO GetEditDetailDtoById(string id, int lineId);

        MaintenanceTrackingDetailEditDTO1 GetEditDetailDto1ById(string id, int lineId);

        /// <summary>
        /// CreateDetail returns an int, matching the int line ids used by GetDetailById, EditDetail
        /// and DeleteDetail.
        /// </summary>
        int CreateDetail(MaintenanceTrackingDetailEditDTO editModel);
        void DeleteDetail(string trackingId, List<int> lineIds);

        void EditDetail(MaintenanceTrackingDetailEditDTO editModel);

        List<v_maintenance_tracking_detail> SearchDetail(SearchParameters searchParameters);
        maintenance_tracking_detail GetDetailById(string id, int lineId);

        List<v_maintenance_tracking_serial> SearchSerial(SearchParameters searchParameters);

        List<v_maintenance_tracking_return_list> SearchReturn(SearchParameters searchParameters);
    }
}
