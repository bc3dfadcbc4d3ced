/*
 * Manages carton rules, their details and each detail's constraint through ICartonRuleService and
 * the constraint services. Deleting a rule removes each detail's constraint details, then the
 * details, then the rule, with one commit per rule id so failures are reported per id without
 * stopping the loop. Creating a detail saves it first, because its returned line id is part of the
 * constraint id; the constraint is then written and linked. Editing deletes the old constraint
 * details and then either sets a new link or clears it.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using System;
using Quantum.FrameWorkCore.Metadata;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore;
using EntityFunction;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class CartonRuleAppService : AppServiceBase
    {
        public CartonRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
               : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Returns one result per rule id, in order; a failed id gets its error message, and the
        /// exception is logged as JSON.
        /// </summary>
        public List<SyncResult> Delete(List<string> ruleIds)
        {
            ICartonRuleService service = Unity.Resolve<ICartonRuleService>();
            List<SyncResult> results = new List<SyncResult>();
            foreach (var ruleId in ruleIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // Constraints must be found through the details before DeleteDetails removes
                    // those details.
                    DeleteConstraint(service, ruleId);
                    service.DeleteDetails(ruleId);
                    service.Delete(ruleId);
                    UnitOfWorkWrap.ResetCommit();
                    AppServiceCommon.Commit(this);
                    results.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo($"CartonRuleService.Delete:{JsonConvert.JsonSerializer(ex)}");
                }
            }
            return results;
        }

        /// <summary>
        /// Only details with a non-empty CONSTRAINTS_ID are passed on, and for those only the
        /// constraint detail rows are deleted, by the overload below.
        /// </summary>
        private void DeleteConstraint(ICartonRuleService service, string ruleId)
        {
            var details = service.GetDetails(ruleId);
            foreach (var detail in details)
            {
                if (!string.IsNullOrEmpty(detail.CONSTRAINTS_ID))
                {
                    DeleteConstraint(detail.CONSTRAINTS_ID);
                }
            }
        }

        public decimal CreateDetail(CartonRuleDetailEditDTO data)
        {
            string funcName = "CartonRuleAnalysisCreate";
            string objectId = data.CARTON_RULE_ID;
            string dataId = data.CARTON_ID;
            // The lock is keyed on funcName and the rule id, with the carton id as data id and
            // LockCondition.NoWait, and it is scoped to the current warehouse.
            using (FunctionStatusProxyService.QuantumLockManagerProxy manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<CartonRuleAnalysisOperationDesc>(funcName, objectId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, dataId))
            {
                manager.SetWhId(CommonMethod.GetWhGid(Unity));
                manager.Lock();
                IConstraintService contraintService = Unity.Resolve<IConstraintService>();
                ICartonRuleService service = Unity.Resolve<ICartonRuleService>();
                UnitOfWorkWrap.ProhibitCommit();
                decimal lineId = service.CreateDetail(data);
                data.LINE_ID = lineId;
                if (!StringHelper.IsEmpty(data.ConstraintsDetailEditDTOs))
                {
                    string constraintId = contraintService.GenerateConstraintId("CRD", data.CARTON_RULE_ID, data.CARTON_ID, lineId);
                    CreateContraint(constraintId, data.ConstraintsDetailEditDTOs);
                    // Links the constraint to the detail only after the fact, since the detail
                    // already exists by this point.
                    service.SetDetailContraintId(data, constraintId);
                }
                AppServiceCommon.Commit(this);
                return data.LINE_ID;
            }
        }

        /// <summary>
        /// Takes no lock. Old constraint details are deleted first. If new rows are supplied, a
        /// fresh id is built from the current LINE_ID; otherwise CONSTRAINTS_ID is set to null
        /// before the detail is saved.
        /// </summary>
        public void EditDetail(CartonRuleDetailEditDTO data)
        {
            IConstraintService contraintService = Unity.Resolve<IConstraintService>();
            ICartonRuleService service = Unity.Resolve<ICartonRuleService>();
            UnitOfWorkWrap.ProhibitCommit();
            if (!string.IsNullOrEmpty(data.CONSTRAINTS_ID))
            {
                DeleteConstraint(data.CONSTRAINTS_ID);
            }
            if (!StringHelper.IsEmpty(data.ConstraintsDetailEditDTOs))
            {
                string constraintId = contraintService.GenerateConstraintId("CRD", data.CARTON_RULE_ID, data.CARTON_ID, data.LINE_ID);
                CreateContraint(constraintId, data.ConstraintsDetailEditDTOs);
                data.CONSTRAINTS_ID = constraintId;
            }
            else
            {
                data.CONSTRAINTS_ID = null;
            }
            service.EditDetail(data);
            AppServiceCommon.Commit(this);
        }

        public List<SyncResult> DeleteDetail(string ruleId, string cartonId, List<decimal> lineIds)
        {
            ICartonRuleService service = Unity.Resolve<ICartonRuleService>();
            List<SyncResult> results = new List<SyncResult>();
            bool hasSuccess = false;
            foreach (var lineId in lineIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    var detail = service.GetDetail(ruleId, cartonId, lineId);
                    // A missing detail skips the constraint step, but DeleteDetail still runs.
                    if (detail != null)
                    {
                        DeleteConstraint(detail.CONSTRAINTS_ID);
                    }
                    service.DeleteDetail(ruleId, cartonId, lineId);
                    AppServiceCommon.Commit(this);
                    if (!hasSuccess)
                    {
                        results.Add(new SyncResult { IS_OK = "Y" });
                        hasSuccess = true;
                    }
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult { IS_OK = "N", DATA_ID = lineId.ToString(), ERROR_MSG = ex.Message });
                }
            }
            return results;
        }

        /// <summary>
        /// Stamps constraintId onto each DTO in the caller's list, registers the id through
        /// GeneratedConstraint, then writes the DTOs as details; an empty list does nothing.
        /// </summary>
        private void CreateContraint(string constraintId, List<ConstraintsDetailEditDTO> constraintsDetails)
        {
            if (StringHelper.IsEmpty(constraintsDetails))
            {
                return;
            }
            constraintsDetails.ForEach(f =>
            {
                f.CONSTRAINT_ID = constraintId;
            });
            ConstraintService constraintService = Unity.Resolve<ConstraintService>();
            constraintService.GeneratedConstraint(constraintId);
            constraintService.CreateDetails(constraintsDetails);
        }

        /// <summary>
        /// Deletes only the constraint's detail rows; an empty id returns at once.
        /// </summary>
        private void DeleteConstraint(string constraintId)
        {
            if (StringHelper.IsEmpty(constraintId))
            {
                return;
            }
            ConstraintService contraintService1 = Unity.Resolve<ConstraintService>();
            contraintService1.DeleteDetails(constraintId);
        }
    }
}
