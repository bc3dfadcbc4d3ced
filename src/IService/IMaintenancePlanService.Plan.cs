/*
 * Declares the maintenance plan contract: searching and loading plans by string id, saving,
 * creating and editing from MaintenancePlanEditDTO, deleting a list of ids, status updates and
 * import.
 */
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Base.Maintenance;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using System;

namespace SCM.WMS7.Service.IService
{
    public interface IMaintenancePlanService
    {
        List<MaintenancePlanQueryDTO> SearchSamplingContainer(SearchParameters queryparameters);
        MaintenancePlanEditDTO GetSamplingContainerByMPId(string maintenancePlanId);
        bool SaveMaintenancePlan(MaintenancePlanEditDTO maintenancePlan);
        /// <summary>
        /// check is an optional Action&lt;maintenance_plan&gt; that returns nothing, so it can act
        /// only on the plan it receives or stop the call by throwing; passing null leaves it out.
        /// </summary>
        bool UpdateMaintenancePlanStatus(List<string> maintenancePlanIds, int status, bool isForward, Action<maintenance_plan> check = null);
        List<maintenance_plan> Search(SearchParameters search);
        maintenance_plan Get(string orderId);
        void Create(MaintenancePlanEditDTO editDto);
        void Edit(MaintenancePlanEditDTO editDto);
        bool Delete(List<string> ids);
        List<object> SaveImportMaintenancePlan(List<object> ImporData);
    }
}
