/*
 * Declares inventory count plans: search over the plan view, initialising a plan entity, and
 * creating, editing and deleting plans. It also covers status changes and expiry.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.ServiceModel;

namespace SCM.WMS7.Service.IService
{
    public interface IInvCountPlanService
    {
        List<v_inv_count_plan> Search(SearchParameters searchParameters);

        void Init(inv_count_plan plan);

        inv_count_plan Get(string id);

        void Create(InvCountPlanEditDTO entity);

        void Edit(InvCountPlanEditDTO entity);

        void Delete(string id);

        /// <summary>
        /// Ids come in one string rather than a list. The bool forward goes with the target status.
        /// </summary>
        void UpdateStatus(string ids, int status, bool forward);

        /// <summary>
        /// Takes no arguments.
        /// </summary>
        void Expire();
    }
}
