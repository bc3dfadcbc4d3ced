/*
 * Declares the manufacture requirement operations, keyed by a string id. Create returns a string
 * from the DTO, and Plan, CancelPlan, Completed and Close take only the id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface IManufactureRequiredService
    {
        void Init(string manufactureRequiredId);

        string Create(ManufactureRequiredDTO model);

        void Edit(ManufactureRequiredDTO model);

        void Plan(string manufactureRequiredId);

        void CancelPlan(string manufactureRequiredId);

        void Completed(string manufactureRequiredId);

        void Delete(string manufactureRequiredId);

        /// <summary>
        /// IsCkeckStatus defaults to false, as in the plan service's Close.
        /// </summary>
        void Close(string manufactureRequiredId, bool IsCkeckStatus = false);

        manufacture_required Get(string manufactureRequiredId);
    }
}
