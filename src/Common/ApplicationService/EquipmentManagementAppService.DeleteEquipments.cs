/*
 * Batch deletion for equipment cargos, equipment and related-equipment links, where each id is
 * tried on its own so one failure does not stop the rest. For each id the loop calls
 * ProhibitCommit, runs the deletes through IEquipmentManagementService and commits; an exception
 * triggers UnitOfWorkWrap.Reset and becomes an IS_OK "N" SyncResult carrying the exception
 * message. Deleting equipment also removes its constraint and every link where it appears as
 * EQUIPMENT_CODE before the equipment row itself. The constraint helpers resolve ConstraintService
 * from the container and handle headers together with their details.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Implements IAppService directly instead of deriving from a base class, so it keeps its own
    /// container, repository and unit-of-work references.
    /// </summary>
    public class EquipmentManagementAppService: IAppService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWork<scmwmsContext> unitOfWork;

        public UnitOfWork<scmwmsContext> UnitOfWork => unitOfWork;

        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;

        public EquipmentManagementAppService(
            IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap,
            CrudRepositoryBase repo
         )
        {
             this.repo = repo;
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        /// <summary>
        /// 批量删除设备载体尽量的执行
        /// </summary>
        /// <param name="guidIds"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteEquipmentCargosAsPossible(List<string> guidIds)
        {
            // One result is added per id, success or failure, so the list lines up with guidIds by
            // position; the entries carry no DATA_ID.
            var equipmentService = unity.Resolve<IEquipmentManagementService>();
            List<SyncResult> Results = new List<SyncResult>();
            foreach (var guidid in guidIds)
            {
                try
                {
                    //不提交后起作用
                    this.UnitOfWorkWrap.ProhibitCommit();
                    // GetEquipmentCargo runs before the delete, so an exception from it sends this
                    // id to the catch block before any delete is attempted.
                    equipmentService.GetEquipmentCargo(guidid);
                    // 删除基础数据
                    equipmentService.DeleteEquipmentCargo(guidid);
                    //设置当前工作单元为可提交了
                    this.UnitOfWorkWrap.ResetCommit();
                    AppServiceCommon.Commit(this);
                    Results.Add(new SyncResult
                    {
                        IS_OK = "Y"
                    });
                }
                catch (Exception e)
                {
                    //重置当前作用，撤销操作
                    this.UnitOfWorkWrap.Reset();
                    Results.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    });

                    // Failures here are also logged with the whole exception serialized to JSON,
                    // which the other batch methods do not do.
                    LogEx.LogInfo($"EquipmentManagementAppService.DeleteEquipmentCargosAsPossible:{JsonConvert.JsonSerializer(e)}");
                }
            }

            return Results;           
        }

        /// <summary>
        /// 自己作为子设备对应的 关系删掉
        /// </summary>
        /// <param name="equipmentCode"></param>
        private void DeleteAllRelatedEquipment(string equipmentCode)
        {
            // Only links where this equipment is the EQUIPMENT_CODE are found; their guids are
            // read into a list first, and each link is then deleted by guid through the service.
            List<string> relatedEquipmentManagments = repo
                .GetQueryableByQuery<related_equipment_management>(e => e.EQUIPMENT_CODE == equipmentCode)
                .Select(s => s.GUID).ToList();

            var equipmentManagementService = unity.Resolve<IEquipmentManagementService>();

            foreach (var item in relatedEquipmentManagments)
            {
                equipmentManagementService.DeleteRelatedEquipment(item);
            }
        }

        /// <summary>
        /// 批量删除设备
        /// </summary>
        /// <param name="ids">设备id集合</param>
        /// <returns>返回集合</returns>
        public List<SyncResult> DeleteEquipments(List<string> ids)
        {
            var equipmentService = unity.Resolve<IEquipmentManagementService>();
            var results = new List<SyncResult>();
            // isAdd lets only the first success add a result. Example: ids A, B, C with B failing
            // give [Y, N for B], a single Y with no DATA_ID, while each failure names its id.
            var isAdd = false;
            foreach (var id in ids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    var equipment = equipmentService.GetEquipmentManagementEditDTOById(id);
                    // The constraint is deleted only when CONSTRAINTS_ID is set, before the links
                    // and the equipment row, all within this id's commit.
                    if (!string.IsNullOrEmpty(equipment.CONSTRAINTS_ID))
                    {
                        DeleteConstraints(new List<string> { equipment.CONSTRAINTS_ID });
                    }

                    DeleteAllRelatedEquipment(equipment.EQUIPMENT_CODE);

                    equipmentService.DeleteEquipmentManagementByIds(new List<string> { id });
                    AppServiceCommon.Commit(this);
                    if (!isAdd)
                    {
                        results.Add(new SyncResult { IS_OK = "Y" });
                        isAdd = true;
                    }
                }
                catch (Exception e)
                {
                    //重置当前作用，撤销操作
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult
                    {
                        IS_OK = "N", 
                        DATA_ID = id, 
                        ERROR_MSG = e.Message
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// 批量删除关联设备
        /// </summary>
        /// <param name="equipmentCode">设备编码</param>
        /// <param name="guIds">关联设备GuId集合</param>
        /// <returns>返回操作集合</returns>
        public List<SyncResult> DeleteRelatedEquipments(string equipmentCode, List<string> guIds)
        {
            var equipmentService = unity.Resolve<IEquipmentManagementService>();

            var results = new List<SyncResult>();
            var isAdd = false;

            equipment_management equipment = equipmentService.Get(equipmentCode);
            // Links of this equipment that are not being deleted are collected as
            // RELATED_EQUIPMENT_CODE values, turned into equipment types and checked against the
            // equipment before any deletion; this check sits outside the try, so an exception from
            // it ends the whole batch with no results.
            var typeIds = repo.GetQueryableByQuery<related_equipment_management>(r => r.EQUIPMENT_CODE == equipmentCode && !guIds.Contains(r.GUID)).Select(s=>s.RELATED_EQUIPMENT_CODE).ToList();
            List<string> relatedEquipmenttypes = equipmentService.GetEquipmentTypes(typeIds);

            //过滤获取最终需要删除的设备类型
            equipmentService.CheckRelatedEquipmentTypes(equipment, relatedEquipmenttypes);

            foreach (var id in guIds)
            {
                try
                {
                    // Each link is deleted and committed on its own; results follow the same
                    // single-Y rule as DeleteEquipments.
                    UnitOfWorkWrap.ProhibitCommit();
                    equipmentService.DeleteRelatedEquipment(id);
                    AppServiceCommon.Commit(this);
                    if (!isAdd)
                    {
                        results.Add(new SyncResult { IS_OK = "Y" });
                        isAdd = true;
                    }
                }
                catch (Exception e)
                {
                    //重置当前作用，撤销操作
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult
                    {
                        IS_OK = "N",
                        DATA_ID = id,
                        ERROR_MSG = e.Message
                    });
                }
                
            }

            return results;
        }

        /// <summary>
        /// 创建约束
        /// </summary>
        private void CreateContraint(string constraintId, List<ConstraintsDetailEditDTO> constraintsDetails)
        {
            // An empty detail list creates nothing, not even the constraint header.
            if (constraintsDetails.IsEmpty())
            {
                return;
            }

            //新增约束
            constraintsDetails.ForEach(f => f.CONSTRAINT_ID = constraintId);
            // The details were stamped with constraintId just above, so the generated header and
            // the created details share that id.
            var service = unity.Resolve<ConstraintService>();
            var constraint = service.GeneratedConstraint(constraintId);
            service.Create(constraint);
            service.CreateDetails(constraintsDetails);
        }

        /// <summary>
        /// 删除约束 - 包括约束的约束明细
        /// </summary>
        private void DeleteConstraints(List<string> constraintIds)
        {
            // An empty list returns before ConstraintService is resolved.
            if (constraintIds.IsEmpty())
            {
                return;
            }

            var contraintService = unity.Resolve<ConstraintService>();
            // For each id the header is deleted first and then its details.
            constraintIds.ForEach(f =>
            {
                contraintService.Delete(f);
                contraintService.DeleteDetails(f);
            });
        }
    }
}
