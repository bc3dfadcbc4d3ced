/*
 * Declares the manufacture plan operations, keyed by a string plan id. Create returns a string
 * from a ManufacturePlanDTO, and Edit takes the same DTO. Steps such as Confirm, Process,
 * Completed and Close take only the id. Search runs on dynamic parameters, or looks plans up by
 * requirement id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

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

        /// <summary>
        /// IsCkeckStatus is optional and defaults to false, so callers may pass only the id.
        /// </summary>
        void Close(string manufacturePlanId,bool IsCkeckStatus=false);

        /// <summary>
        /// Getter only; nothing in this interface sets it.
        /// </summary>
        manufacture_required Requirement { get; }

        List<manufacture_plan> Search(SearchParameters search);

        void Completed(string manufacturePlanId);

        List<manufacture_plan> GetManufacturePlanListByRequireId(string manufactureRequireId);

        /// <summary>
        /// 生产结束时间,管理系统中，管理员可以维护当天的结束时间（反写到生产计划headCB字段中）
        /// </summary>
        DateTime? MANUFACTURE_END_DATE { get; set; }

    }
}
