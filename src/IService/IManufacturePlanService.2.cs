/*
 * Declares the manufacture plan contract. It loads, creates, edits and deletes plans by string id,
 * moves them through confirm, allocation, process, completion and close steps, and lists plans by
 * requirement id.
 */
using SCM.WMS7.DTO.Api;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Base.ManufacturePlan;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7.Interfaces.ManufacturePlan;
using System.Collections.Generic;
using System;

namespace SCM.WMS7.Service.IService
{
    public interface IManufacturePlanService
    {
        manufacture_plan Get(string manufacturePlanId);
        string Create(ManufacturePlanDTO model);
        void Edit(ManufacturePlanDTO model);
        void Delete(string manufacturePlanId);
        void Confirm(string manufacturePlanId);
        void ConfirmAllocation(string manufacturePlanId);
        void AutoAllication(string manufacturePlanId);
        void Process(string manufacturePlanId);
        void Close(string manufacturePlanId, bool IsCkeckStatus = false);
        /// <summary>
        /// Requirement is get-only through this interface, so callers can read the related
        /// manufacture_required but not replace it.
        /// </summary>
        manufacture_required Requirement { get; }
        List<manufacture_plan> Search(SearchParameters search);
        void Completed(string manufacturePlanId);
        List<manufacture_plan> GetManufacturePlanListByRequireId(string manufactureRequireId);
        /// <summary>
        /// MANUFACTURE_END_DATE is a nullable, settable property, so its value stays on the service
        /// instance between calls.
        /// </summary>
        DateTime? MANUFACTURE_END_DATE { get; set; }
        
    }
}
