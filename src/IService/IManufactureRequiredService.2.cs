/*
 * Declares the manufacture requirement contract: create, edit, plan, cancel plan, complete,
 * delete, close and load a requirement by string id.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Base.ManufacturePlan;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7.Interfaces.ManufacturePlan;

namespace SCM.WMS7.Service.IService
{
    public interface IManufactureRequiredService
    {
        /// <summary>
        /// Init takes a requirement id and returns nothing, so its only lasting effect can be state
        /// on the instance or in storage.
        /// </summary>
        void Init(string manufactureRequiredId);

        string Create(ManufactureRequiredDTO model);

        void Edit(ManufactureRequiredDTO model);

        void Plan(string manufactureRequiredId);

        void CancelPlan(string manufactureRequiredId);

        void Completed(string manufactureRequiredId);

        void Delete(string manufactureRequiredId);

        /// <summary>
        /// IsCkeckStatus defaults to false, so Close(id) passes false.
        /// </summary>
        void Close(string manufactureRequiredId, bool IsCkeckStatus = false);


        manufacture_required Get(string manufactureRequiredId);

    }
}
