/*
 * Declares count plan operations: search over the v_inv_count_plan view, init, load, create, edit
 * and delete, plus status changes and expiry.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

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
        /// ids arrives as one string rather than a list.
        /// </summary>
        void UpdateStatus(string ids, int status, bool forward);

        void Expire();
    }
}
